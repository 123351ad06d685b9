using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace KueSync {
    // The program's start: a tray icon with its menu, and the 1-second tick
    // that drives DisplayHost against the Leader's base URL.
    internal static class TrayApp {
        [STAThread]
        static void Main(string[] args) {
            string baseUrl = args.Length > 0 ? args[0] : "http://localhost:8080";
            NotifyIcon icon = new NotifyIcon();
            ContextMenu menu = new ContextMenu();
            menu.MenuItems.Add("Close screens", (s, e) => DisplayHost.CloseAll());
            menu.MenuItems.Add("Quit", (s, e) => Quit(icon));
            icon.Icon = SystemIcons.Application;
            icon.Text = "Display host";
            icon.ContextMenu = menu;
            icon.Visible = true;
            var timer = new Timer();
            timer.Interval = 1000;
            timer.Tick += (s, e) => { if (!DisplayHost.Quitting) DisplayHost.Tick(baseUrl); };
            timer.Start();
            Application.Run();
        }

        // A host shutting down closes the twins and leaves the primary pages
        // where they are.
        internal static void Quit(NotifyIcon icon) {
            DisplayHost.Quitting = true;
            DisplayHost.CloseSeconds();
            icon.Visible = false;
            Application.Exit();
        }

        // The answer's body, or null on any failure.
        public static string HttpGet(string url, int timeoutMs) {
            try {
                WebRequest req = WebRequest.Create(url);
                req.Timeout = timeoutMs;
                using (WebResponse resp = req.GetResponse())
                using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return r.ReadToEnd();
            } catch { return null; }
        }

        // True on a 2xx answer, false on any failure.
        public static bool HttpPostJsonOk(string url, string json, int timeoutMs) {
            try {
                WebRequest req = WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Timeout = timeoutMs;
                byte[] body = Encoding.UTF8.GetBytes(json);
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    return (int)resp.StatusCode >= 200 && (int)resp.StatusCode < 300;
            } catch { return false; }
        }

        public static void HttpPostJson(string url, string json, int timeoutMs) {
            HttpPostJsonOk(url, json, timeoutMs);
        }

        // Opens the URL in the default browser.
        public static void Open(string url) {
            try { Process.Start(url); } catch { }
        }
    }
}
