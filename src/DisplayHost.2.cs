using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace KueSync
{
    /// <summary>
    /// Full-screen on the monitor the Leader picked for each page. The screen map and the
    /// live hosted list travel over the KueSync connection the tray already holds: the tray
    /// reports its monitors to the Leader and polls back what to put where.
    ///
    /// A page assigned to the primary display opens in the browser window instead, unless
    /// it was opened from the Leader (see OpenFull).
    /// </summary>
    internal static class DisplayHost
    {
        const uint SDC_TOPOLOGY_EXTEND = 4;
        const uint SDC_APPLY = 128;
        const int DISPLAY_DEVICE_ATTACHED_TO_DESKTOP = 1;

        static Dictionary<string, string> hostedOn = new Dictionary<string, string>(); // page -> display id
        static Dictionary<string, DateTime> hostedAt = new Dictionary<string, DateTime>();
        static string lastReported = "";

        static readonly Dictionary<string, string> pages = new Dictionary<string, string>
        {
            { "clock", "/clock" }, { "notes", "/notes" }, { "kuelights", "/kuelights" },
            { "golight", "/golight" }, { "showflow", "/showflow" }
        };

        [DllImport("user32.dll")]
        static extern int SetDisplayConfig(uint numPathArrayElements, IntPtr pathArray, uint numModeInfoArrayElements, IntPtr modeInfoArray, uint flags);

        [DllImport("kernel32.dll")]
        static extern uint SetThreadExecutionState(uint esFlags);

        /// <summary>
        /// Escapes only backslash and double quote. Other control characters pass through unchanged
        /// into the JSON.
        /// </summary>
        static string Esc(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""); }

        static string HostedJson()
        {
            StringBuilder b = new StringBuilder();
            b.Append("{");
            bool first = true;
            foreach (KeyValuePair<string, string> kv in hostedOn)
            {
                if (!first) b.Append(",");
                first = false;
                b.Append("\"").Append(Esc(kv.Key)).Append("\":\"").Append(Esc(kv.Value)).Append("\"");
            }
            b.Append("}");
            return b.ToString();
        }

        static string ReportJson(Screen[] screens, out string sig)
        {
            StringBuilder b = new StringBuilder();
            StringBuilder sb = new StringBuilder();
            b.Append("{\"displays\":[");
            for (int i = 0; i < screens.Length; i++)
            {
                Screen sc = screens[i];
                string id = IdFor(sc);
                Rectangle r = sc.Bounds;
                if (i > 0) b.Append(",");
                // The "\\.\" prefix is stripped from the device name, so "\\.\DISPLAY2" is
                // reported as "DISPLAY2".
                b.Append("{\"id\":\"").Append(Esc(id)).Append("\",\"name\":\"").Append(Esc(sc.DeviceName.Replace("\\\\.\\", ""))).Append("\",\"builtin\":").Append(sc.Primary ? "true" : "false").Append(",\"primary\":").Append(sc.Primary ? "true" : "false").Append(",\"w\":").Append(r.Width).Append(",\"h\":").Append(r.Height).Append("}");
                sb.Append(id).Append("|").Append(r.Width).Append("x").Append(r.Height).Append(",");
            }
            // Windows duplicates a projector onto another display: one attached screen,
            // several monitors showing the same image. Report each duplicate with the screen
            // it mirrors so the Leader can show and drive them as ONE display.
            foreach (DupMon m in Mirrors(screens))
            {
                // The comma is needed only when physical screens were already written. Mirrors
                // only returns entries that have a matching screen, so a mirror never comes first.
                b.Append(screens.Length > 0 ? "," : "");
                b.Append("{\"id\":\"").Append(Esc(m.Id)).Append("\",\"name\":\"").Append(Esc(m.Name))
                 .Append("\",\"builtin\":false,\"primary\":false,\"mirrored\":true,\"of\":\"").Append(Esc(m.Of))
                 .Append("\",\"w\":").Append(m.W).Append(",\"h\":").Append(m.H).Append("}");
                sb.Append(m.Id).Append("|mirror,");
            }
            b.Append("],\"hosted\":").Append(HostedJson()).Append("}");
            // The signature covers every display id with its size, every mirror, and the hosted
            // map. Tick posts only when it differs from the last accepted report, so a change in
            // any of these triggers a new post. For example, one 1920x1080 screen to the left
            // gives "w-1920x1080-L1920|1920x1080,#{...}".
            sig = sb.ToString() + "#" + HostedJson();
            return b.ToString();
        }

        // One physical display, several attached monitors (what Windows' Duplicate mode does).
        class DupMon { public string Id, Name, Of; public int W, H; }

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern bool EnumDisplayDevices(string lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

        static List<DupMon> Mirrors(Screen[] screens)
        {
            List<DupMon> gone = new List<DupMon>();
            try
            {
                // The loops stop at the first index EnumDisplayDevices rejects. At most 16
                // adapters and 8 monitors per adapter are examined.
                for (uint a = 0; a < 16; a++)
                {
                    DISPLAY_DEVICE adapter = new DISPLAY_DEVICE();
                    adapter.cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE));
                    if (!EnumDisplayDevices(null, a, ref adapter, 0)) break;
                    if ((adapter.StateFlags & DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) == 0) continue;
                    Screen host = null;
                    foreach (Screen sc in screens) if (string.Equals(sc.DeviceName, adapter.DeviceName, StringComparison.OrdinalIgnoreCase)) { host = sc; break; }
                    if (host == null) continue;
                    // The duplicates live inside that adapter's EnumDisplayDevices monitor list.
                    int onThisAdapter = 0;
                    for (uint m = 0; m < 8; m++)
                    {
                        DISPLAY_DEVICE mon = new DISPLAY_DEVICE();
                        mon.cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE));
                        if (!EnumDisplayDevices(adapter.DeviceName, m, ref mon, 0)) break;
                        if ((mon.StateFlags & DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) == 0) continue;
                        onThisAdapter++;
                        // The first attached monitor on an attached adapter is taken to be the
                        // screen itself, and only later ones are reported as duplicates.
                        if (onThisAdapter < 2) continue; // 1st is 'host' itself
                        DupMon g = new DupMon();
                        // The id is built from the adapter and monitor indexes, so it stays the
                        // same only while Windows enumerates devices in the same order.
                        g.Id = "w-dup-" + a + "-" + m;
                        g.Name = string.IsNullOrEmpty(mon.DeviceString) ? "Duplicated display" : mon.DeviceString;
                        g.Of = IdFor(host);
                        g.W = host.Bounds.Width; g.H = host.Bounds.Height;
                        gone.Add(g);
                    }
                }
            }
            catch { }
            return gone;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        struct DISPLAY_DEVICE
        {
            public int cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
            public int StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
        }

        /// <summary>Waits for Windows to show the extended display, then places the page there;
        /// gives up to the browser when no second display appears in time.</summary>
        static void WaitAndPlace(string page, string path, string baseUrl)
        {
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = 500;
            t.Tick += delegate
            {
                DateTime since;
                string want;
                // The timer stops itself when the wait was cancelled or superseded: the pending
                // entry is gone, or the page is no longer assigned an "x:" target.
                if (!pendingExtend.TryGetValue(page, out since) || !assignments.TryGetValue(page, out want) || !want.StartsWith("x:"))
                {
                    t.Stop();
                    t.Dispose();
                    pendingExtend.Remove(page);
                    return;
                }
                Screen extended = null;
                try
                {
                    // Any non-primary screen is accepted as the new extended display, not
                    // specifically the one that was mirrored.
                    foreach (Screen sc in Screen.AllScreens) if (!sc.Primary) { extended = sc; break; }
                }
                catch { }
                if (extended != null)
                {
                    t.Stop();
                    t.Dispose();
                    pendingExtend.Remove(page);
                    if (Place(page, baseUrl + path + "?hosted=1", extended, IdFor(extended), baseUrl))
                    {
                        Event(baseUrl, page + ": desktop extended; placed full-screen on " + IdFor(extended));
                        ReportNow(baseUrl);
                    }
                }
                else if ((DateTime.UtcNow - since).TotalSeconds > PendingGraceSeconds)
                {
                    t.Stop();
                    t.Dispose();
                    pendingExtend.Remove(page);
                    Event(baseUrl, page + ": extended the desktop but no second display appeared within 20 s -> browser");
                    TrayApp.Open(baseUrl + path);
                }
            };
            t.Start();
        }

        static bool ExtendDesktop()
        {
            // A zero return from SetDisplayConfig is success. Passing no path or mode arrays
            // applies the extend topology from the database.
            try { return SetDisplayConfig(0, IntPtr.Zero, 0, IntPtr.Zero, SDC_TOPOLOGY_EXTEND | SDC_APPLY) == 0; }
            catch { return false; }
        }

        static string IdFor(Screen sc)
        {
            // The primary screen is always "builtin", whatever its size, so assignments to it
            // survive resolution changes.
            if (sc.Primary) return "builtin";
            Rectangle r = sc.Bounds;
            // The id depends on size and horizontal offset only. Two screens of the same size at
            // the same X, differing only in Y, get the same id. Example: a 1280x720 screen at X =
            // -1280 gives "w-1280x720-L1280"; at X = 1920 it gives "w-1280x720-R1920".
            return "w-" + r.Width + "x" + r.Height + "-" + (r.X < 0 ? "L" : "R") + Math.Abs(r.X);
        }

        static void HoldAwake() { }

        /// <summary>Called from the tray's 1-second tick. Reports, then applies what it is told.</summary>
        public static void Tick(string baseUrl)
        {
            HoldAwake();
            Screen[] screens;
            try { screens = Screen.AllScreens; } catch { return; }
            string sig;
            string json = ReportJson(screens, out sig);
            if (sig != lastReported)
            {
                if (TrayApp.HttpPostJsonOk(baseUrl + "/leader/displays", json, 1500))
                    lastReported = sig;
                // on failure: unchanged (retry next tick)
            }
            // Where each page is asked to go, and which pages to open.
            string desired = TrayApp.HttpGet(baseUrl + "/leader/displays?native=1", 1500);
            // When the poll fails, assignments and open requests from the previous tick are kept
            // and nothing is opened.
            if (desired == null) return;
            // An empty display list from the Leader while a report was accepted means the Leader
            // forgot it. Clearing the signature forces a re-post on the next tick.
            if (desired.IndexOf("\"displays\":[]", StringComparison.Ordinal) >= 0 && lastReported.Length > 0)
                lastReported = ""; // the Leader lost our report: re-enroll on next report

            // Where each page is meant to go; a page without an assignment goes to 'window'.
            foreach (KeyValuePair<string, string> kv in pages)
            {
                string a = JsonStrIn(desired, "assignments", kv.Key);
                // Every known page gets an entry on every successful poll. A page missing from the
                // reply reverts to "window", which Open sends to the browser.
                assignments[kv.Key] = a ?? "window";
            }

            // Only the pages the Leader asked to open. Those opened from a Leader click
            // (openFull) go through OpenFull; a page that cannot be placed opens in the browser.
            foreach (KeyValuePair<string, string> kv in pages)
            {
                // JsonArrayHas only checks text up to the first ']' after the array name, so it
                // relies on the array holding plain strings.
                if (!JsonArrayHas(desired, "open", kv.Key)) continue;
                bool fromUi = JsonArrayHas(desired, "openFull", kv.Key);
                if (!(fromUi ? OpenFull(kv.Key, baseUrl) : Open(kv.Key, baseUrl)))
                    TrayApp.Open(baseUrl + kv.Value);
            }
        }

        static void ReportNow(string baseUrl)
        {
            Screen[] screens;
            try { screens = Screen.AllScreens; } catch { return; }
            string sig;
            string json = ReportJson(screens, out sig);
            if (TrayApp.HttpPostJsonOk(baseUrl + "/leader/displays", json, 1500))
                lastReported = sig;
        }

        /// <summary>Open this page on its assigned display. Returns false when that display is
        /// the primary one or is not attached — the caller then falls back to the browser.</summary>
        public static bool Open(string page, string baseUrl)
        {
            string path;
            if (!pages.TryGetValue(page, out path)) return false;
            DateTime since;
            // While an extend is pending, repeated open requests are answered true and do nothing,
            // so the browser fallback does not fire during the wait.
            if (pendingExtend.TryGetValue(page, out since))
            {
                if ((DateTime.UtcNow - since).TotalSeconds <= PendingGraceSeconds)
                {
                    Event(baseUrl, page + ": still waiting for Windows to show its display");
                    return true;
                }
                // After the grace period expires, the stale pending entry is dropped and the
                // request is handled as new.
                pendingExtend.Remove(page);
            }
            // Already placed: choosing the page again CLOSES it.
            if (hostedOn.ContainsKey(page)) { Close(page); Event(baseUrl, page + ": closed (chosen again while placed)"); ReportNow(baseUrl); return true; }
            string want;
            if (!assignments.TryGetValue(page, out want)) want = "window";
            // Never the primary display here: the page goes to the browser instead.
            if (want == "window" || want == "builtin") { Event(baseUrl, page + ": assigned to the primary display -> browser"); return false; }
            Screen[] screens;
            try { screens = Screen.AllScreens; } catch { return false; }
            // 'x:ID' is an extension request (see ExtendDesktop) rather than a placement.
            bool extend = want.StartsWith("x:");
            // The "x:" prefix is removed before matching, so an extend request for a display that
            // is no longer duplicated is placed like a normal assignment.
            if (extend) want = want.Substring(2);
            // A duplicated display: the page goes full-screen on the screen it mirrors and
            // Windows keeps showing both.
            DupMon dup = null;
            foreach (DupMon g in Mirrors(screens)) if (g.Id == want) { dup = g; break; }
            if (dup != null)
            {
                // Extending the desktop makes the second monitor real — Windows stops the
                // mirroring and the page opens on the new display.
                if (extend)
                {
                    if (ExtendDesktop())
                    {
                        pendingExtend[page] = DateTime.UtcNow;
                        Event(baseUrl, page + ": " + want + " was duplicated; extended the desktop, opening there when Windows shows it");
                        WaitAndPlace(page, path, baseUrl);
                        return true;
                    }
                    Event(baseUrl, page + ": could not extend the desktop for " + want + " -> browser");
                    return false;
                }
                Screen host = null;
                foreach (Screen sc in screens) if (IdFor(sc) == dup.Of) { host = sc; break; }
                if (host != null)
                {
                    // A rate-limit refusal returns true here too, which suppresses the browser
                    // fallback.
                    if (!Place(page, baseUrl + path + "?hosted=1", host, IdFor(host), baseUrl)) return true;
                    Event(baseUrl, page + ": placed full-screen on " + dup.Of + ", duplicated on " + want + " (stays mirrored)");
                    ReportNow(baseUrl);
                    return true;
                }
            }
            // A mirrored id that no longer matches any duplicate: use the first non-primary screen.
            if (want.StartsWith("w-dup-"))
                foreach (Screen sc in screens) { if (!sc.Primary) { want = IdFor(sc); break; } }
            foreach (Screen sc in screens)
            {
                if (IdFor(sc) != want) continue;
                // A refusal from the rate limit still returns true, so the caller does not open
                // the browser; only an unknown or unplugged display falls through to the browser.
                if (!Place(page, baseUrl + path + "?hosted=1", sc, want, baseUrl)) return true; // rate limit; not the browser
                Event(baseUrl, page + ": placed full-screen on " + want + " (" + sc.Bounds.Width + "x" + sc.Bounds.Height + ")");
                ReportNow(baseUrl);
                return true;
            }
            Event(baseUrl, page + ": assigned to " + want + " but that display is not attached -> browser");
            return false; // unknown / unplugged display -> browser fallback
        }

        /// <summary>Opening from a Leader click. A page already hosted, waiting for an extended
        /// desktop, or assigned to a display of its own goes through Open; otherwise it is
        /// placed full-screen on the primary display rather than in the browser.</summary>
        public static bool OpenFull(string page, string baseUrl)
        {
            if (!pages.ContainsKey(page)) return false;
            string want;
            if (!assignments.TryGetValue(page, out want)) want = "window";
            bool stage = want == "window" || want == "builtin";
            // OpenFull takes over only an unhosted, non-pending page assigned to the primary
            // display or the window. Everything else keeps Open's toggle and extend behaviour.
            if (hostedOn.ContainsKey(page) || pendingExtend.ContainsKey(page) || !stage)
                return Open(page, baseUrl);
            Screen[] screens;
            try { screens = Screen.AllScreens; } catch { return false; }
            foreach (Screen sc in screens)
            {
                if (!sc.Primary) continue;
                // Returning true when the rate limit refuses keeps a repeated Leader click from
                // turning into a browser tab for a page that was just placed or closed.
                if (!Place(page, baseUrl + pages[page], sc, IdFor(sc), baseUrl)) return true; // rate limit; NO browser fallback
                Event(baseUrl, page + ": placed full-screen on the primary display " + IdFor(sc) + " (opened from the Leader)");
                ReportNow(baseUrl);
                return true;
            }
            return false;
        }

        static bool JsonArrayHas(string json, string arr, string key)
        {
            int at = json.IndexOf("\"" + arr + "\":[", StringComparison.Ordinal);
            if (at < 0) return false;
            int end = json.IndexOf(']', at);
            if (end < 0) return false;
            return json.Substring(at, end - at).IndexOf("\"" + key + "\"", StringComparison.Ordinal) >= 0;
        }

        static void Event(string baseUrl, string line)
        {
            // Event failures are swallowed, so logging can never abort a placement.
            try { TrayApp.HttpPostJson(baseUrl + "/leader/displays/event", "{\"line\":\"" + Esc(line) + "\"}", 1000); } catch { }
        }

        static string JsonStrIn(string json, string obj, string key)
        {
            int at = json.IndexOf("\"" + obj + "\"", StringComparison.Ordinal);
            if (at < 0) return null;
            // The key is searched anywhere after the object name, not only inside that object. A
            // page id that also appears later in the reply could match there. The value is read up
            // to the next quote, so escaped quotes are not supported.
            int k = json.IndexOf("\"" + key + "\"", at, StringComparison.Ordinal);
            if (k < 0) return null;
            // If no ':' follows, IndexOf returns -1 and the search starts at 0. This still returns
            // some quoted text rather than null.
            int q1 = json.IndexOf('"', json.IndexOf(':', k) + 1);
            if (q1 < 0) return null;
            int q2 = json.IndexOf('"', q1 + 1);
            if (q2 < 0) return null;
            return json.Substring(q1 + 1, q2 - q1 - 1);
        }

        /// <summary>Borderless, zero-chrome, exact position+size. Edge --app gives exactly this.</summary>
        static string EdgePath()
        {
            string[] candidates = new string[]
            {
                Environment.ExpandEnvironmentVariables(@"%ProgramFiles(x86)%\Microsoft\Edge\Application\msedge.exe"),
                Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\Microsoft\Edge\Application\msedge.exe")
            };
            foreach (string c in candidates) if (File.Exists(c)) return c;
            return null;
        }

        const double PendingGraceSeconds = 20;

        /// <summary>Every placement records the time. Another one within 5 s, or a fourth
        /// inside a minute, is refused, so it can never become an endless spawn.</summary>
        static Dictionary<string, List<DateTime>> placeHistory = new Dictionary<string, List<DateTime>>();

        static bool RateAllows(string page, string baseUrl)
        {
            DateTime now = DateTime.UtcNow;
            List<DateTime> hist;
            if (!placeHistory.TryGetValue(page, out hist)) { hist = new List<DateTime>(); placeHistory[page] = hist; }
            // Only the last 60 s count. Worked example: placements at 0 s, 10 s and 20 s leave
            // three entries, so a fourth at 30 s is refused. At 61 s the first entry has expired,
            // and a new placement is allowed again.
            hist.RemoveAll(delegate (DateTime t) { return (now - t).TotalSeconds > 60; });
            // The 5 s check runs before the per-minute cap and compares only with the most recent
            // placement.
            if (hist.Count > 0 && (now - hist[hist.Count - 1]).TotalSeconds < 5)
            {
                Event(baseUrl, page + ": open refused (placed " + (int)(now - hist[hist.Count - 1]).TotalSeconds + "s ago)");
                return false; // a reopen storm must not RE-CREATE a window that was just closed
            }
            if (hist.Count >= 3) { Event(baseUrl, page + ": open refused (placed 3 times in the last minute; something is closing it)"); return false; }
            // The time is recorded only when the placement is allowed, so a refused attempt does
            // not extend the lockout.
            hist.Add(now);
            return true;
        }

        static bool Place(string page, string url, Screen sc, string onId, string baseUrl)
        {
            if (!RateAllows(page, baseUrl)) return false;
            return PlaceEdge(page, url, sc, onId, baseUrl);
        }

        static bool PlaceEdge(string page, string url, Screen sc, string onId, string baseUrl)
        {
            string edge = EdgePath();
            // Without Edge, the page is still recorded as not hosted but reported as placed;
            // returning true suppresses a second browser open by the caller.
            if (edge == null)
            {
                // Windows without Edge: open the page in the default browser.
                try { Process.Start(url); } catch { }
                Event(baseUrl, WinFront.Line(page, WinFront.DisplayNumber(sc), 0, "Edge is not installed; opened in the default browser"));
                return true;
            }
            Rectangle r = sc.Bounds;
            // Each app window gets its own throwaway profile. Without one, Edge hands a new
            // --app window back to the process already running, and the page lands in the
            // browser instead of on its monitor.
            string userData = Path.Combine(Path.GetTempPath(), "kuesync-edge-" + page);
            string args = "--app=\"" + url + "\" --user-data-dir=\"" + userData + "\"" +
                          " --no-first-run --no-default-browser-check --disable-features=Translate" +
                          " --window-position=" + r.X + "," + r.Y + " --window-size=" + r.Width + "," + r.Height +
                          " --start-fullscreen";
            // Edge windows already open before the spawn, so the new one can be told apart.
            List<IntPtr> before = WinFront.EdgeWindows();
            WinFront.AllowAny();
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(edge, args);
                psi.UseShellExecute = false;
                Process.Start(psi);
                // Placed is the claim: the window may take a few seconds to appear.
                hostedOn[page] = onId;
                hostedAt[page] = DateTime.UtcNow;
                // Find the new window and bring it up front.
                DateTime t0 = DateTime.UtcNow;
                string wantTitle = "KueSync " + WinFront.Name(page);
                FrontWhenShown(page, delegate
                {
                    // the first seconds prefer a match by title and geometry, afterwards any
                    // new app window
                    return WinFront.FindNewEdge(before, wantTitle, r, ((DateTime.UtcNow - t0).TotalSeconds > 3));
                }, false, WinFront.DisplayNumber(sc), baseUrl);
            }
            catch { try { Process.Start(url); } catch { } }
            return true;
        }

        // Polls every 250 ms until the window is found (up to 8 s), then brings it to the
        // front up to 8 times and reports the outcome to the Leader.
        static void FrontWhenShown(string page, Func<IntPtr> find, bool keepTopmost, int display, string baseUrl)
        {
            DateTime t0 = DateTime.UtcNow;
            IntPtr handle = IntPtr.Zero;
            int tries = 0;
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = 250;
            t.Tick += delegate
            {
                if (handle == IntPtr.Zero)
                {
                    // An exception thrown by the finder counts as not found, so the poll continues
                    // until the 8 s limit.
                    try { handle = find(); } catch { handle = IntPtr.Zero; }
                    if (handle == IntPtr.Zero)
                    {
                        if ((DateTime.UtcNow - t0).TotalSeconds > 8)
                        {
                            t.Stop();
                            t.Dispose();
                            Event(baseUrl, WinFront.Line(page, display, 0, "its window was not found within 8 s"));
                        }
                        return;
                    }
                }
                string how;
                int state = WinFront.Bring(handle, keepTopmost, out how);
                tries++;
                // Bringing to front stops on state 2, after 8 attempts, or when the window is
                // gone. Only the final outcome is reported.
                if (state == 2 || tries >= 8 || how == "the window is gone")
                {
                    t.Stop();
                    t.Dispose();
                    Event(baseUrl, WinFront.Line(page, display, state, how));
                }
            };
            t.Start();
        }

        // Where the Leader assigned each page: a display id ('x:'-prefixed to ask for an
        // extended desktop), 'builtin' or 'window'.
        static Dictionary<string, string> assignments = new Dictionary<string, string>();
        // A display waiting for Windows to come back after EXTENDING the desktop to show it.
        static Dictionary<string, DateTime> pendingExtend = new Dictionary<string, DateTime>();

        /// <summary>Closes the page's Edge window, but only what KueSync's tray opened there:
        /// the app profile dir is unique to the tray, so it cannot touch another Edge one.</summary>
        static void Close(string page)
        {
            // The page is dropped from the hosted map before the kill runs, so the next report
            // shows it closed even if the kill fails.
            hostedOn.Remove(page);
            hostedAt.Remove(page);
            try
            {
                // The filter matches any msedge.exe whose command line contains
                // "kuesync-edge-<page>", and it stops each one forcibly. The rest of the script
                // does not depend on the page name.
                string script = "Get-CimInstance Win32_Process -Filter \"Name='msedge.exe'\" | " +
                                "Where-Object { $_.CommandLine -like '*kuesync-edge-" + page + "*' } | " +
                                "ForEach-Object { Stop-Process -Id $_.ProcessId -Force -ErrorAction SilentlyContinue }";
                // EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode
                // produces. This avoids quoting the embedded double and single quotes on the
                // command line.
                string enc = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
                ProcessStartInfo psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " + enc);
                psi.CreateNoWindow = true; psi.UseShellExecute = false; psi.WindowStyle = ProcessWindowStyle.Hidden;
                // Waits at most 4 s, so Close can block the UI thread for that long.
                using (Process kill = Process.Start(psi)) { if (kill != null) kill.WaitForExit(4000); }
            }
            catch { }
        }

        public static void CloseAll()
        {
            // Iterates a copy of the keys. Close runs for every known page, whether or not it is
            // hosted.
            foreach (string page in new List<string>(pages.Keys)) Close(page);
        }
    }
}
