// Stand-in for the Leader server, for running and testing DisplayHost on this machine.
// It serves the routes DisplayHost calls on http://localhost:PORT/ and takes the
// operator's clicks as commands on standard input, one a line:
//   assign PAGE DEST | open PAGE | openfull PAGE | seconds [PAGE...] | front TITLE | forget
// It prints "report <body>", "event <line>" and "page <path and query>" for what it
// receives. It ends when standard input ends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Leader {
    static class Program {
        static readonly string[] pages = {
            "clock", "notes", "kuelights", "golight", "showflow",
            "second-clock", "second-notes", "second-kuelights", "second-golight", "second-showflow"
        };
        static readonly object gate = new object();
        static readonly JavaScriptSerializer json = new JavaScriptSerializer();
        static object displays = new object[0];
        static readonly List<string> open = new List<string>();
        static readonly List<string> openFull = new List<string>();
        static readonly List<string> seconds = new List<string>();
        static string front;
        static readonly Dictionary<string, string> assignments = new Dictionary<string, string>();

        static void Main(string[] args) {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + (args.Length > 0 ? args[0] : "8080") + "/");
            listener.Start();
            new Thread(() => { while (true) Serve(listener.GetContext()); }) { IsBackground = true }.Start();
            string line;
            while ((line = Console.ReadLine()) != null) Command(line);
        }

        static void Serve(HttpListenerContext c) {
            string path = c.Request.Url.AbsolutePath;
            bool post = c.Request.HttpMethod == "POST";
            string body = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string answer = "";
            lock (gate) {
                if (post && path == "/leader/displays") {
                    displays = ((Dictionary<string, object>)json.DeserializeObject(body))["displays"];
                    Console.WriteLine("report " + body);
                } else if (post && path == "/leader/displays/event") {
                    Console.WriteLine("event " + ((Dictionary<string, object>)json.DeserializeObject(body))["line"]);
                } else if (!post && path == "/leader/displays") {
                    answer = Plan();
                } else if (!post) {
                    Console.WriteLine("page " + c.Request.Url.PathAndQuery);
                } else {
                    c.Response.StatusCode = 404;
                }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            c.Response.ContentLength64 = bytes.Length;
            c.Response.OutputStream.Write(bytes, 0, bytes.Length);
            c.Response.Close();
        }

        // "open", "openFull" and "front" are one click each: served once.
        // "assignments" comes last, as DisplayHost reads it.
        static string Plan() {
            var plan = new Dictionary<string, object>();
            plan["displays"] = displays;
            plan["open"] = open.ToArray();
            plan["openFull"] = openFull.ToArray();
            plan["seconds"] = seconds.ToArray();
            if (front != null) plan["front"] = front;
            plan["assignments"] = assignments;
            string answer = json.Serialize(plan);
            open.Clear();
            openFull.Clear();
            front = null;
            return answer;
        }

        static void Command(string line) {
            string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return;
            lock (gate) {
                switch (w[0]) {
                    case "assign":
                        if (w.Length == 3 && Array.IndexOf(pages, w[1]) >= 0) assignments[w[1]] = w[2];
                        break;
                    case "open":
                        if (w.Length == 2) open.Add(w[1]);
                        break;
                    case "openfull":
                        if (w.Length == 2) { open.Add(w[1]); openFull.Add(w[1]); }
                        break;
                    case "seconds":
                        seconds.Clear();
                        for (int i = 1; i < w.Length; i++) seconds.Add(w[i]);
                        break;
                    case "front":
                        front = line.Trim().Substring(5).Trim();
                        break;
                    case "forget":
                        displays = new object[0];
                        break;
                }
            }
        }
    }
}
