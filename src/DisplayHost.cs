using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace KueSync {
    // Show presentation screens on a chosen host display when the leader
    // tells it to. Each page (clock, notes, kuelights) can be pre-assigned
    // to a specific display; when the leader opens the page, the host
    // opens it in Edge and moves it there full-screen.
    internal static class DisplayHost {
        /// <summary>
        /// Empty forces the next Tick to post a report whatever the signature.
        /// </summary>
        static string lastReported = "";

        // ---- Single-window placement (per visible copy) -------------
        static readonly Dictionary<string, string> placedOn =
            new Dictionary<string, string>();
        // Anti-flap guard: when each page was last successfully placed, and
        // the recent successful-place timestamps per page. If a page closes
        // itself a few seconds after opening, the leader loop must not
        // relaunch it in a close-launch loop. A page is refused a second
        // placement within 5 seconds, and refused any placement at all once
        // it has been placed 3 times in the last 60 seconds, until that
        // budget rolls off.
        static readonly Dictionary<string, DateTime> placedAt =
            new Dictionary<string, DateTime>();
        static readonly Dictionary<string, List<DateTime>> placeHistory =
            new Dictionary<string, List<DateTime>>();

        // The primary page URLs. When a display is duplicated, its
        // second-* twin is opened on the other monitor.
        static readonly Dictionary<string, string> pages = new Dictionary<string, string>() {
            { "clock",     "/clock" },
            { "notes",     "/notes" },
            { "kuelights", "/kuelights" },
            { "golight",   "/golight" },
            { "showflow",  "/showflow" }
        };
        // Second-* twins, present while the Leader lists them in "seconds".
        static readonly Dictionary<string, string> secondPages = new Dictionary<string, string>();
        /// <summary>
        /// Values are "window", "builtin", a display id, or "x:" followed by a duplicate's id.
        /// </summary>
        static readonly Dictionary<string, string> assignments = new Dictionary<string, string>();
        // Virtual displays waiting for Windows to extend onto them.
        static readonly Dictionary<string, DateTime> pendingExtend =
            new Dictionary<string, DateTime>();

        // True while the tray is shutting down.
        internal static bool Quitting;

        // ---- Windows display APIs -----------------------------------
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern bool EnumDisplayDevices(string lpDevice, uint iDevNum,
            ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);
        const uint SDC_TOPOLOGY_EXTEND = 0x00000004;
        const uint SDC_APPLY = 0x00000080;
        [DllImport("user32.dll")]
        static extern int SetDisplayConfig(uint numPathArrayElements, IntPtr pathArray,
            uint numModeInfoArrayElements, IntPtr modeInfoArray, uint flags);
        [DllImport("user32.dll")]
        static extern bool EnumWindows(ShowEnumProc cb, IntPtr lParam);
        [DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetClassName(IntPtr hWnd, StringBuilder sb, int n);
        delegate bool ShowEnumProc(IntPtr hWnd, IntPtr lParam);
        [DllImport("kernel32.dll")]
        static extern uint SetThreadExecutionState(uint esFlags);
        const uint ES_CONTINUOUS = 0x80000000;
        const uint ES_SYSTEM_REQUIRED = 0x00000001;
        const uint ES_DISPLAY_REQUIRED = 0x00000002;
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        struct DISPLAY_DEVICE {
            public int cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
            public int StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
        }

        /// <summary>
        /// A mirrored output, reported with the size of the screen it copies.
        /// </summary>
        class DupMon {
            public string Id;       // w-dup-{adapter}-{output}
            public string Name;
            public string Of;       // id of the display being mirrored
            public int W;
            public int H;
        }

        // Window page -> URL path (primary and its /2 twin).
        static bool PathOf(string page, out string path) {
            // Primary pages are looked up first. Twin names all start with "second-", so the two
            // maps never share a key.
            return pages.TryGetValue(page, out path) ||
                   secondPages.TryGetValue(page, out path);
        }

        public static void CloseSeconds() {
            // Host shutting down: close second-* twins only, leaving the
            // primary pages where they are.
            foreach (string twin in new List<string>(secondPages.Keys)) {
                // Only twins that are currently placed are closed, which avoids a PowerShell run
                // for each unplaced twin.
                if (placedOn.ContainsKey(twin)) Close(twin);
            }
        }

        // Virtual displays: monitors driving another's duplicated image.
        // Each is reported with the geometry of the monitor it mirrors.
        static List<DupMon> Mirrors(Screen[] screens) {
            var dups = new List<DupMon>();
            try {
                // At most 16 adapters and 8 outputs each are tried. Enumeration stops at the first
                // index Windows reports missing.
                for (uint a = 0; a < 16; a++) {
                    DISPLAY_DEVICE ad = new DISPLAY_DEVICE();
                    // cb must hold the struct size before each call, or EnumDisplayDevices fails.
                    ad.cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE));
                    if (!EnumDisplayDevices(null, a, ref ad, 0)) break;
                    // 0x1 is the attached-to-desktop state flag.
                    if ((ad.StateFlags & 0x1) == 0) continue; // attached only
                    Screen owner = null;
                    foreach (Screen s in screens) {
                        if (string.Equals(s.DeviceName, ad.DeviceName,
                            StringComparison.OrdinalIgnoreCase)) { owner = s; break; }
                    }
                    if (owner == null) continue;
                    int n = 0;
                    for (uint o = 0; o < 8; o++) {
                        DISPLAY_DEVICE od = new DISPLAY_DEVICE();
                        od.cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE));
                        if (!EnumDisplayDevices(ad.DeviceName, o, ref od, 0)) break;
                        if ((od.StateFlags & 0x1) == 0) continue;
                        n++;
                        // Per adapter, the first attached output drives the real screen and any
                        // later attached output mirrors it. Adapter 0, output 1 becomes
                        // "w-dup-0-1".
                        if (n < 2) continue; // first output is the real one
                        dups.Add(new DupMon {
                            Id = "w-dup-" + a + "-" + o,
                            Name = string.IsNullOrEmpty(od.DeviceString)
                                ? "Duplicated display" : od.DeviceString,
                            Of = IdFor(owner),
                            W = owner.Bounds.Width,
                            H = owner.Bounds.Height
                        });
                    }
                }
            } catch { }
            return dups;
        }

        /// <summary>
        /// Polls every 500 ms on the UI message loop. It stops when the pending entry or the "x:"
        /// assignment disappears, places on the first non-primary screen once one exists, and gives
        /// up after 20 s.
        /// </summary>
        static void WaitAndPlace(string page, string path, string baseUrl) {
            var t = new System.Windows.Forms.Timer();
            t.Interval = 500;
            t.Tick += (s, e) => {
                DateTime since;
                string to;
                if (!pendingExtend.TryGetValue(page, out since) ||
                    !assignments.TryGetValue(page, out to) ||
                    !to.StartsWith("x:")) {
                    t.Stop(); t.Dispose();
                    pendingExtend.Remove(page);
                    return;
                }
                Screen ns = null;
                try {
                    foreach (Screen scr in Screen.AllScreens)
                        if (!scr.Primary) { ns = scr; break; }
                } catch { }
                if (ns != null) {
                    t.Stop(); t.Dispose();
                    pendingExtend.Remove(page);
                    // The page goes to the first non-primary screen, not to a display matched by
                    // the duplicate's id.
                    if (Place(page, baseUrl + path + "?hosted=1", ns,
                        IdFor(ns), baseUrl)) {
                        Event(baseUrl, page + ": desktop extended; placed full-screen on " + IdFor(ns));
                        ReportNow(baseUrl);
                    }
                } else if ((DateTime.UtcNow - since).TotalSeconds > 20) {
                    t.Stop(); t.Dispose();
                    pendingExtend.Remove(page);
                    Event(baseUrl, page + ": extended the desktop but no second display appeared within 20 s -> browser");
                    TrayApp.Open(baseUrl + path);
                }
            };
            t.Start();
        }

        static bool ExtendDesktop() {
            // With no path or mode arrays, the topology flag asks Windows to extend the desktop.
            // Zero means success; any exception counts as failure.
            try { return SetDisplayConfig(0, IntPtr.Zero, 0, IntPtr.Zero,
                SDC_TOPOLOGY_EXTEND | SDC_APPLY) == 0; } catch { return false; }
        }

        // Id for a display: the primary is always "builtin"; each other is
        // "w-<width>x<height>-<L|R>N" keyed by its horizontal position
        // relative to the primary.
        static string IdFor(Screen sc) {
            if (sc.Primary) return "builtin";
            Rectangle r = sc.Bounds;
            // A screen 1920x1080 at X=-1920 becomes "w-1920x1080-L1920"; at X=1920 it becomes
            // "w-1920x1080-R1920".
            return "w-" + r.Width + "x" + r.Height + "-" + (r.X < 0 ? "L" : "R") + Math.Abs(r.X);
        }

        static string Esc(string s) {
            // Backslashes must be doubled before quotes are escaped. In the other order, the
            // backslash added for a quote would be doubled too. a"b\ becomes a\"b\\.
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        // ---- Slide show and presenter window detection --------------
        static string ShowJson() {
            string slides = "", presenter = "";
            try {
                ShowEnumProc cb = (h, l) => {
                    if (!IsWindowVisible(h)) return true;
                    StringBuilder sb = new StringBuilder(64);
                    GetClassName(h, sb, 64);
                    string cls = sb.ToString();
                    // Only the first visible window of each class counts; later ones are ignored.
                    if (cls == "screenClass" && slides.Length == 0)
                        slides = IdFor(Screen.FromHandle(h));
                    else if (cls == "PodiumParent" && presenter.Length == 0)
                        presenter = IdFor(Screen.FromHandle(h));
                    return true;
                };
                EnumWindows(cb, IntPtr.Zero);
                // The delegate is called from native code during EnumWindows and must stay
                // reachable until enumeration returns.
                GC.KeepAlive(cb);
            } catch { }
            // When the presenter view shares the slides' display (or both are empty), it is
            // reported as empty.
            if (presenter == slides) presenter = ""; // not on a display of its own
            return "{\"slides\":\"" + Esc(slides) + "\",\"presenter\":\"" + Esc(presenter) + "\"}";
        }

        static string HostedJson() {
            StringBuilder sb = new StringBuilder("{");
            bool first = true;
            foreach (KeyValuePair<string, string> kv in placedOn) {
                if (!first) sb.Append(",");
                first = false;
                sb.Append("\"").Append(Esc(kv.Key)).Append("\":\"")
                  .Append(Esc(kv.Value)).Append("\"");
            }
            return sb.Append("}").ToString();
        }

        static string ReportJson(Screen[] screens, out string sig) {
            StringBuilder sb = new StringBuilder();
            StringBuilder pos = new StringBuilder();
            sb.Append("{\"displays\":[");
            for (int i = 0; i < screens.Length; i++) {
                Screen sc = screens[i];
                string id = IdFor(sc);
                Rectangle r = sc.Bounds;
                if (i > 0) sb.Append(",");
                sb.Append("{\"id\":\"").Append(Esc(id))
                  .Append("\",\"name\":\"").Append(Esc(sc.DeviceName.Replace("\\\\.\\", "")))
                  .Append("\",\"builtin\":").Append(sc.Primary ? "true" : "false")
                  .Append(",\"primary\":").Append(sc.Primary ? "true" : "false")
                  .Append(",\"w\":").Append(r.Width)
                  .Append(",\"h\":").Append(r.Height).Append("}");
                pos.Append(id).Append("|").Append(r.Width).Append("x").Append(r.Height).Append(",");
            }
            // Virtual displays driving a mirrored monitor: listed separately
            // with the display they mirror.
            foreach (DupMon m in Mirrors(screens)) {
                // Mirrors only yields entries for adapters that match a listed screen. With no
                // screens there are no dups, so this separator always follows a display entry.
                sb.Append(screens.Length > 0 ? "," : "");
                sb.Append("{\"id\":\"").Append(Esc(m.Id))
                  .Append("\",\"name\":\"").Append(Esc(m.Name))
                  .Append("\",\"builtin\":false,\"primary\":false,\"mirrored\":true,\"of\":\"")
                  .Append(Esc(m.Of)).Append("\",\"w\":").Append(m.W)
                  .Append(",\"h\":").Append(m.H).Append("}");
                pos.Append(m.Id).Append("|mirror,");
            }
            string show = ShowJson();
            sb.Append("],\"hosted\":").Append(HostedJson())
              .Append(",\"show\":").Append(show).Append(",\"two\":true}");
            // The signature covers display positions, the hosted map and the slide-show state, so
            // a change in any of them causes a new POST. The JSON body itself is not compared.
            sig = pos + "#" + HostedJson() + "#" + show;
            return sb.ToString();
        }

        // Keep the system and the display awake while the host runs.
        static void HoldAwake() {
            try { SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED); } catch { }
        }

        public static void Tick(string baseUrl) {
            HoldAwake();
            Screen[] screens;
            try { screens = Screen.AllScreens; }
            catch { return; }
            string sig;
            string report = ReportJson(screens, out sig);
            // lastReported advances only when the POST succeeds, so a failed report is retried on
            // the next tick without waiting for another change.
            if (sig != lastReported && TrayApp.HttpPostJsonOk(baseUrl + "/leader/displays", report, 1500)) lastReported = sig;

            string json = TrayApp.HttpGet(baseUrl + "/leader/displays?native=1", 1500);
            if (json == null) return;

            // Bring forward the File Explorer window the Leader names.
            string front = FrontTitle(json);
            if (front.Length > 0) FrontExplorer(front, baseUrl);

            // An empty "displays" list from the Leader clears the signature. The next tick then
            // resends even though nothing changed locally.
            if (json.IndexOf("\"displays\":[]", StringComparison.Ordinal) >= 0 &&
                lastReported.Length > 0) lastReported = ""; // leader lost them; report next tick
            // A page with no assignment from the Leader defaults to "window", which Open treats as
            // "use the browser".
            foreach (KeyValuePair<string, string> kv in pages)
                assignments[kv.Key] = JsonStrIn(json, "assignments", kv.Key) ?? "window";
            // Keep the second pages in step with "seconds": appear when the
            // leader lists a page, close (and forget) when it is removed.
            foreach (KeyValuePair<string, string> kv in pages) {
                string twin = "second-" + kv.Key;
                bool listed = JsonArrayHas(json, "seconds", kv.Key);
                if (listed && !secondPages.ContainsKey(twin)) {
                    // A twin path is its primary's path plus "/2". "second-clock" opens
                    // "/clock/2".
                    secondPages[twin] = kv.Value + "/2";
                } else if (!listed && secondPages.ContainsKey(twin)) {
                    secondPages.Remove(twin);
                    if (placedOn.ContainsKey(twin)) {
                        Close(twin);
                        Event(baseUrl, twin + ": closed (removed from the Leader)");
                        ReportNow(baseUrl);
                    }
                }
            }
            // Twin assignments are read after the twin set is updated, so a newly listed twin is
            // assigned in the same tick it appears.
            foreach (KeyValuePair<string, string> kv in secondPages)
                assignments[kv.Key] = JsonStrIn(json, "assignments", kv.Key) ?? "window";
            // Open the pages the Leader asks for; fall back to the browser.
            foreach (KeyValuePair<string, string> kv in pages) {
                if (JsonArrayHas(json, "open", kv.Key)) {
                    // A false result means no placement was attempted. The page then opens in the
                    // default browser at its bare path, without ?hosted=1.
                    if (!(JsonArrayHas(json, "openFull", kv.Key)
                        ? OpenFull(kv.Key, baseUrl) : Open(kv.Key, baseUrl)))
                        TrayApp.Open(baseUrl + kv.Value);
                }
            }
            // This iterates a snapshot, so the dictionary may change during the loop without
            // breaking the enumeration.
            foreach (KeyValuePair<string, string> kv in new List<KeyValuePair<string, string>>(secondPages)) {
                if (JsonArrayHas(json, "open", kv.Key)) {
                    if (!(JsonArrayHas(json, "openFull", kv.Key)
                        ? OpenFull(kv.Key, baseUrl) : Open(kv.Key, baseUrl)))
                        TrayApp.Open(baseUrl + kv.Value);
                }
            }
        }

        static string FrontTitle(string json) {
            Match m = Regex.Match(json, "\"front\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            if (!m.Success) return "";
            // A malformed escape makes Regex.Unescape throw, and that is treated as no request.
            try { return Regex.Unescape(m.Groups[1].Value); }
            catch { return ""; }
        }

        // The front request can land a heartbeat before Explorer has
        // actually drawn the window. Poll for the window (~6 s, 250 ms) and
        // bring it forward the moment it appears.
        static void FrontExplorer(string title, string baseUrl) {
            DateTime t0 = DateTime.UtcNow;
            var t = new System.Windows.Forms.Timer();
            t.Interval = 250;
            t.Tick += (s, e) => {
                // Each tick looks again. Giving up after 6 s is reported once.
                IntPtr h = WinFront.FindExplorer(title);
                if (h == IntPtr.Zero) {
                    if ((DateTime.UtcNow - t0).TotalSeconds > 6) {
                        t.Stop(); t.Dispose();
                        Event(baseUrl, "KueSync Files: File Explorer window for \"" +
                            title + "\" was not found within 6 s");
                    }
                    return;
                }
                t.Stop(); t.Dispose();
                string why;
                int result = WinFront.Bring(h, false, out why);
                Event(baseUrl, "KueSync Files: File Explorer for \"" + title +
                    "\" brought to front: " + (result > 0 ? "yes" : "no") + " (" + why + ")");
            };
            t.Start();
        }

        static void ReportNow(string baseUrl) {
            Screen[] screens;
            try { screens = Screen.AllScreens; }
            catch { return; }
            string sig;
            string report = ReportJson(screens, out sig);
            if (TrayApp.HttpPostJsonOk(baseUrl + "/leader/displays", report, 1500)) lastReported = sig;
        }

        public static bool Open(string page, string baseUrl) {
            string path;
            if (!PathOf(page, out path)) return false;
            DateTime wait;
            // Within 20 s of an extend request, repeated opens are absorbed so no second copy
            // starts. After that, the stale entry is dropped and the open proceeds normally.
            if (pendingExtend.TryGetValue(page, out wait)) {
                if ((DateTime.UtcNow - wait).TotalSeconds <= 20)
                    { Event(baseUrl, page + ": still waiting for Windows to show its display"); return true; }
                pendingExtend.Remove(page);
            }
            // Choosing a placed page again closes it rather than opening another copy.
            if (placedOn.ContainsKey(page)) {
                Close(page);   // clicking an open screen closes it
                Event(baseUrl, page + ": closed (chosen again while placed)");
                ReportNow(baseUrl);
                return true;
            }
            string dest;
            if (!assignments.TryGetValue(page, out dest)) dest = "window";
            if (dest == "window" || dest == "builtin") {
                Event(baseUrl, page + ": assigned to the primary display -> browser");
                return false;
            }
            Screen[] screens;
            try { screens = Screen.AllScreens; } catch { return false; }
            // "x:w-dup-0-1" is matched as "w-dup-0-1" with wantExtend set.
            bool wantExtend = dest.StartsWith("x:");
            if (wantExtend) dest = dest.Substring(2);
            // Virtual display: with an "x:" assignment extend the desktop and
            // open there once Windows shows it; otherwise place the page on
            // the display it mirrors. A refused placement still counts as
            // handled so no second copy is opened.
            DupMon dup = null;
            foreach (DupMon m in Mirrors(screens)) if (m.Id == dest) { dup = m; break; }
            if (dup != null) {
                if (wantExtend) {
                    if (ExtendDesktop()) {
                        pendingExtend[page] = DateTime.UtcNow;
                        Event(baseUrl, page + ": " + dest + " was duplicated; extended the desktop, opening there when Windows shows it");
                        WaitAndPlace(page, path, baseUrl);
                        return true;
                    }
                    Event(baseUrl, page + ": could not extend the desktop for " + dest + " -> browser");
                    return false;
                }
                foreach (Screen sc in screens) {
                    if (IdFor(sc) != dup.Of) continue;
                    if (Place(page, baseUrl + path + "?hosted=1", sc,
                        IdFor(sc), baseUrl)) {
                        Event(baseUrl, page + ": placed full-screen on " + dup.Of +
                            ", duplicated on " + dest + " (stays mirrored)");
                        ReportNow(baseUrl);
                    }
                    // True even when Place refused, so the caller does not fall back to the
                    // browser.
                    return true;
                }
            }
            // A duplicate that no longer exists as its own output: use the
            // first non-primary display instead.
            if (dest.StartsWith("w-dup-")) {
                foreach (Screen sc in screens) {
                    if (!sc.Primary) { dest = IdFor(sc); break; }
                }
            }
            foreach (Screen sc in screens) {
                if (IdFor(sc) != dest) continue;
                if (Place(page, baseUrl + path + "?hosted=1", sc, dest, baseUrl)) {
                    Event(baseUrl, page + ": placed full-screen on " + dest +
                        " (" + sc.Bounds.Width + "x" + sc.Bounds.Height + ")");
                    ReportNow(baseUrl);
                }
                return true;
            }
            Event(baseUrl, page + ": assigned to " + dest + " but that display is not attached -> browser");
            return false;
        }

        // Open a page and put it full screen now on the primary display,
        // when it has no display of its own and is not already open or
        // waiting; otherwise this is the same as Open.
        public static bool OpenFull(string page, string baseUrl) {
            string path;
            if (!PathOf(page, out path)) return false;
            string dest;
            if (!assignments.TryGetValue(page, out dest)) dest = "window";
            // Already placed, waiting for an extend, or assigned to its own display: all of these
            // take the normal Open path, including the close-when-chosen-again toggle.
            if (placedOn.ContainsKey(page) || pendingExtend.ContainsKey(page) ||
                (dest != "window" && dest != "builtin"))
                return Open(page, baseUrl);
            // The notes pages are asked to go full screen themselves.
            if (page == "notes" || page == "second-notes") path += "?full=1";
            Screen[] screens;
            try { screens = Screen.AllScreens; } catch { return false; }
            foreach (Screen sc in screens) {
                if (!sc.Primary) continue;
                // The primary-display path carries no ?hosted=1, unlike placements on an assigned
                // display.
                if (!Place(page, baseUrl + path, sc, IdFor(sc), baseUrl))
                    return true; // refused page: must not open a second copy
                Event(baseUrl, page + ": placed full-screen on the primary display " + IdFor(sc) + " (opened from the Leader)");
                ReportNow(baseUrl);
                return true;
            }
            // Reached only when no screen reports itself primary.
            return false;
        }

        static bool JsonArrayHas(string json, string arr, string key) {
            // The search text "open":[ cannot match "openFull":[ because the quote must follow
            // "open" directly. This assumes no whitespace before the bracket.
            int i = json.IndexOf("\"" + arr + "\":[", StringComparison.Ordinal);
            if (i < 0) return false;
            // The array ends at the first ']' after its start, and the key must appear quoted in
            // that span.
            int j = json.IndexOf(']', i);
            if (j < 0) return false;
            return json.Substring(i, j - i).IndexOf("\"" + key + "\"",
                StringComparison.Ordinal) >= 0;
        }

        static void Event(string baseUrl, string line) {
            try { TrayApp.HttpPostJson(baseUrl + "/leader/displays/event",
                "{\"line\":\"" + Esc(line) + "\"}", 1000); } catch { }
        }

        /// <summary>
        /// Returns the text between the first pair of quotes after the colon that follows key, with
        /// key searched from the first mention of obj onward. Returns null when obj, key or either
        /// quote is missing.
        /// </summary>
        static string JsonStrIn(string json, string obj, string key) {
            int o = json.IndexOf("\"" + obj + "\"", StringComparison.Ordinal);
            if (o < 0) return null;
            int k = json.IndexOf("\"" + key + "\"", o, StringComparison.Ordinal);
            if (k < 0) return null;
            int c = json.IndexOf(':', k) + 1;
            int a = json.IndexOf('"', c);
            if (a < 0) return null;
            int b = json.IndexOf('"', a + 1);
            if (b < 0) return null;
            return json.Substring(a + 1, b - a - 1);
        }

        static string EdgePath() {
            string[] cands = {
                Environment.ExpandEnvironmentVariables(@"%ProgramFiles(x86)%\Microsoft\Edge\Application\msedge.exe"),
                Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\Microsoft\Edge\Application\msedge.exe")
            };
            foreach (string c in cands) if (File.Exists(c)) return c;
            return null;
        }

        // Returns false while the page is in a rapid close/reopen loop.
        static bool RateAllows(string page, string baseUrl) {
            DateTime now = DateTime.UtcNow;
            List<DateTime> hist;
            if (!placeHistory.TryGetValue(page, out hist)) {
                hist = new List<DateTime>();
                placeHistory[page] = hist;
            }
            // Entries older than 60 s are dropped before either check, so the budget rolls off one
            // placement at a time.
            hist.RemoveAll(t => (now - t).TotalSeconds > 60);
            if (hist.Count > 0 &&
                (now - hist[hist.Count - 1]).TotalSeconds < 5) {
                Event(baseUrl, page + ": open refused (placed " +
                    (int)(now - hist[hist.Count - 1]).TotalSeconds +
                    "s ago)");
                return false;
            }
            // Placements at 0, 10 and 20 s block any further placement until 60 s after the first.
            if (hist.Count >= 3) {
                Event(baseUrl, page + ": open refused (placed 3 times in the last" +
                    " minute; something is closing it)");
                return false;
            }
            // Only accepted placements are recorded. Refused attempts do not extend the block.
            hist.Add(now);
            return true;
        }

        static bool Place(string page, string url, Screen sc, string onId, string baseUrl) {
            if (!RateAllows(page, baseUrl)) return false;
            return PlaceEdge(page, url, sc, onId, baseUrl);
        }

        // Every Edge window opened here carries its own temporary profile
        // folder, so the command line identifies the pages this host owns.
        static bool PlaceEdge(string page, string url, Screen sc, string onId, string baseUrl) {
            string edge = EdgePath();
            if (edge == null) {
                // This fallback is not recorded in placedOn, yet it still returns true, so the
                // caller does not open a second browser copy.
                try { Process.Start(url); } catch { }
                Event(baseUrl, WinFront.Line(page, WinFront.DisplayNumber(sc), 0,
                    "Edge is not installed; opened in the default browser"));
                return true;
            }
            Rectangle b = sc.Bounds;
            // The profile folder is per page, e.g. %TEMP%\kuesync-edge-clock. KillEdgeFor finds
            // the processes by this name in their command line. "kuesync-edge-second-clock" does
            // not contain "kuesync-edge-clock", so a twin and its primary are stopped separately.
            string profile = Path.Combine(Path.GetTempPath(), "kuesync-edge-" + page);
            string args = "--app=\"" + url + "\"" +
                " --user-data-dir=\"" + profile + "\"" +
                " --no-first-run --no-default-browser-check --disable-features=Translate" +
                " --window-position=" + b.X + "," + b.Y +
                " --window-size=" + b.Width + "," + b.Height +
                " --start-fullscreen";
            // Edge windows that exist before the launch are listed so that only a window created
            // afterwards can be picked as this page's.
            List<IntPtr> before = WinFront.EdgeWindows();
            WinFront.AllowAny();
            try {
                ProcessStartInfo psi = new ProcessStartInfo(edge, args);
                psi.UseShellExecute = false;
                Process.Start(psi);
                // The page counts as placed once Edge starts, before its window is found. A later
                // choice of the same page therefore closes it.
                placedOn[page] = onId;
                placedAt[page] = DateTime.UtcNow;
                DateTime t0 = DateTime.UtcNow;
                string title = "KueSync " + WinFront.Name(page);
                FrontWhenShown(page, () => WinFront.FindNewEdge(before, title, b,
                    (DateTime.UtcNow - t0).TotalSeconds > 3), false,
                    WinFront.DisplayNumber(sc), baseUrl);
            } catch {
                // If launching Edge throws, placedOn has not been set for this attempt, and the
                // URL goes to the default handler.
                try { Process.Start(url); } catch { }
            }
            return true;
        }

        // The browser launch returns before the fresh window is reliably in
        // front. Poll briefly for the exact window created for this request;
        // never promote an unrelated existing window.
        static void FrontWhenShown(string page, Func<IntPtr> find, bool keepTopmost,
            int display, string baseUrl) {
            DateTime t0 = DateTime.UtcNow;
            var t = new System.Windows.Forms.Timer();
            t.Interval = 250;
            // The handle is kept across ticks. Once found, later ticks only repeat Bring.
            IntPtr h = IntPtr.Zero;
            int tries = 0;
            t.Tick += (s, e) => {
                if (h == IntPtr.Zero) {
                    try { h = find(); } catch { h = IntPtr.Zero; }
                    if (h == IntPtr.Zero) {
                        // The 8 s limit covers only finding the window. Once found, the try count
                        // governs instead.
                        if ((DateTime.UtcNow - t0).TotalSeconds > 8) {
                            t.Stop(); t.Dispose();
                            Event(baseUrl, WinFront.Line(page, display, 0,
                                "its window was not found within 8 s"));
                        }
                        return;
                    }
                }
                string why;
                int result = WinFront.Bring(h, keepTopmost, out why);
                tries++;
                // Keep reasserting for ~2 s: the window can finish its first
                // paint after it already exists, and that paint can land on
                // top of a single foreground request.
                if (result == 2 || tries >= 8 || why == "the window is gone") {
                    t.Stop(); t.Dispose();
                    Event(baseUrl, WinFront.Line(page, display, result, why));
                }
            };
            t.Start();
        }

        static void Close(string page) {
            // Tracking is removed first, so the page reads as closed even if stopping the
            // processes fails.
            placedOn.Remove(page);
            placedAt.Remove(page);
            KillEdgeFor(page);
        }

        static void KillEdgeFor(string page) {
            // Stop every Edge process whose command line carries this page's
            // profile folder, waiting up to 4 s for PowerShell to finish.
            try {
                // The page name is placed inside a single-quoted -like pattern. The callers here
                // pass only the fixed page keys and their "second-" names.
                string script = "Get-CimInstance Win32_Process -Filter \"Name='msedge.exe'\" | " +
                    "Where-Object { $_.CommandLine -like '*kuesync-edge-" + page + "*' } | " +
                    "ForEach-Object { Stop-Process -Id $_.ProcessId -Force -ErrorAction SilentlyContinue }";
                // -EncodedCommand takes Base64 of UTF-16LE text, which is why Encoding.Unicode is
                // used. The script's quotes then need no command-line escaping.
                string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
                ProcessStartInfo p = new ProcessStartInfo("powershell.exe",
                    "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " + encoded);
                p.CreateNoWindow = true;
                p.UseShellExecute = false;
                p.WindowStyle = ProcessWindowStyle.Hidden;
                // This blocks the calling thread for up to 4 s per page.
                using (Process w = Process.Start(p)) if (w != null) w.WaitForExit(4000);
            } catch { }
        }

        public static void CloseAll() {
            // Only primary pages are closed here; twins go through CloseSeconds. Close runs the
            // process stop even for pages that are not placed.
            foreach (string page in new List<string>(pages.Keys))
                Close(page);
        }

    }
}
