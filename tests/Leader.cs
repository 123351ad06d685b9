using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// DisplayHost is static: its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KueSync.Tests {
    // The Leader stand-in on a free localhost port, started once for all the tests,
    // with the Edge stand-in found through ProgramFiles as stubs/start does.
    public sealed class Leader : IDisposable {
        public readonly string Url;
        readonly Process process;
        readonly List<string> lines = new List<string>();

        public Leader() {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string root = dir;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root);
            Environment.SetEnvironmentVariable("ProgramFiles", Path.Combine(root, "stubs"));
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Url = "http://localhost:" + port;
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "Leader.exe") + "\" " + port);
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            process = Process.Start(psi);
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            for (int i = 0; i < 100 && TrayApp.HttpGet(Url + "/leader/displays?native=1", 500) == null; i++)
                Thread.Sleep(100);
        }

        public int Count { get { lock (lines) return lines.Count; } }

        public string this[int i] { get { lock (lines) return lines[i]; } }

        // The operator's commands, with a moment for the stand-in to read them.
        public void Say(params string[] commands) {
            foreach (string c in commands) process.StandardInput.WriteLine(c);
            process.StandardInput.Flush();
            Thread.Sleep(200);
        }

        // The index of the first line from `from` on that starts with `start`,
        // waiting up to ms for it while the message loop runs; -1 if none.
        public int Find(int from, string start, int ms) {
            DateTime t0 = DateTime.UtcNow;
            do {
                lock (lines)
                    for (int i = from; i < lines.Count; i++)
                        if (lines[i].StartsWith(start, StringComparison.Ordinal)) return i;
                Application.DoEvents();
                Thread.Sleep(50);
            } while ((DateTime.UtcNow - t0).TotalMilliseconds < ms);
            return -1;
        }

        public void Dispose() {
            process.StandardInput.Close();
            if (!process.WaitForExit(3000)) process.Kill();
        }
    }
}
