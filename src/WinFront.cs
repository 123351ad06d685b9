/*
 * Wraps user32 calls that find top-level windows and raise one of them. Windows enumerates the
 * visible top-level windows of one class name, optionally only those whose owning process has a
 * given name, and EdgeWindows, FindNewEdge and FindExplorer build on it, with Title reading the
 * caption they match on. A caller first keeps the list from EdgeWindows, launches a page, and then
 * passes that list to FindNewEdge so that only windows that appeared afterwards are considered.
 * Bring restores and raises a handle, and Line turns its 0/1/2 result and reason into a report
 * sentence.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace KueSync {
    // Finding the windows DisplayHost opens or is asked for, and bringing
    // one of them to the front.
    internal static class WinFront {
        [DllImport("user32.dll")]
        static extern bool EnumWindows(EnumProc cb, IntPtr lParam);
        /// <summary>
        /// Called once per top-level window by EnumWindows; returning true asks for the next window
        /// and returning false stops the enumeration.
        /// </summary>
        delegate bool EnumProc(IntPtr hWnd, IntPtr lParam);
        [DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")]
        static extern bool IsWindow(IntPtr hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetClassName(IntPtr hWnd, StringBuilder sb, int n);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetWindowText(IntPtr hWnd, StringBuilder sb, int n);
        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        [DllImport("user32.dll")]
        static extern bool GetWindowRect(IntPtr hWnd, out RECT r);
        [DllImport("user32.dll")]
        static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int cmd);
        [DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        static extern bool AllowSetForegroundWindow(int pid);
        /// <summary>
        /// ASFW_ANY lets every process set the foreground window, SW_RESTORE un-minimizes a window,
        /// and HWND_TOPMOST puts a window in the band above all non-topmost windows.
        /// </summary>
        const int ASFW_ANY = -1;
        const int SW_SHOW = 5;
        const int SW_RESTORE = 9;
        const uint SWP_NOSIZE = 0x0001;
        const uint SWP_NOMOVE = 0x0002;
        const uint SWP_SHOWWINDOW = 0x0040;
        static readonly IntPtr HWND_TOP = IntPtr.Zero;
        static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        struct RECT { public int Left, Top, Right, Bottom; }

        // A page's name as its window title shows it.
        static readonly Dictionary<string, string> names = new Dictionary<string, string>() {
            { "clock",     "Clock" },
            { "notes",     "Notes" },
            { "kuelights", "KueLights" },
            { "golight",   "GoLight" },
            { "showflow",  "ShowFlow" }
        };

        /// <summary>
        /// The "second-" prefix is 7 characters long, so "second-clock" becomes "Clock 2". A page
        /// missing from names throws KeyNotFoundException, and a null page throws.
        /// </summary>
        public static string Name(string page) {
            if (page.StartsWith("second-")) return names[page.Substring(7)] + " 2";
            return names[page];
        }

        // Visible top-level windows of a class, of one process when process
        // is not null. Where user32 is absent this finds nothing.
        static List<IntPtr> Windows(string cls, string process) {
            var found = new List<IntPtr>();
            try {
                // The callback records every match and returns true in every case, so the whole
                // window list is walked and no match cuts the search short.
                EnumProc cb = (h, l) => {
                    if (!IsWindowVisible(h)) return true;
                    StringBuilder sb = new StringBuilder(64);
                    // Class names longer than 63 characters come back truncated, so they never
                    // equal cls.
                    GetClassName(h, sb, 64);
                    if (sb.ToString() != cls) return true;
                    if (process != null) {
                        uint pid;
                        GetWindowThreadProcessId(h, out pid);
                        try {
                            // A window whose process has exited or cannot be opened throws here
                            // and is skipped; process names are compared ignoring case.
                            if (!string.Equals(Process.GetProcessById((int)pid).ProcessName, process,
                                StringComparison.OrdinalIgnoreCase)) return true;
                        } catch { return true; }
                    }
                    found.Add(h);
                    return true;
                };
                EnumWindows(cb, IntPtr.Zero);
                // Keeps the delegate reachable until EnumWindows has returned, because native code
                // holds only a function pointer that the garbage collector cannot see.
                GC.KeepAlive(cb);
            } catch { }
            return found;
        }

        static string Title(IntPtr h) {
            // GetWindowText copies at most 255 characters plus the terminator, so longer titles
            // are truncated before any comparison.
            StringBuilder sb = new StringBuilder(256);
            GetWindowText(h, sb, 256);
            return sb.ToString();
        }

        public static List<IntPtr> EdgeWindows() {
            // The process filter keeps only windows owned by msedge, so other programs that use
            // the same class name are skipped.
            return Windows("Chrome_WidgetWin_1", "msedge");
        }

        public static void AllowAny() {
            // Failures, including a missing user32, are swallowed.
            try { AllowSetForegroundWindow(ASFW_ANY); } catch { }
        }

        // An Edge window opened since `before`, whose title starts with title
        // and whose centre lies on bounds; with anyNew, any new Edge window.
        public static IntPtr FindNewEdge(List<IntPtr> before, string title, Rectangle bounds, bool anyNew) {
            // The first match in enumeration order wins, and IntPtr.Zero means none. For example,
            // a window spanning x 1920 to 2944 and y 0 to 768 has its centre at (2432, 384), which
            // lies on bounds (1920, 0, 1024, 768). Rectangle.Contains includes the left and top
            // edges but not the right and bottom ones.
            foreach (IntPtr h in EdgeWindows()) {
                if (before.Contains(h)) continue;
                if (anyNew) return h;
                RECT r;
                if (Title(h).StartsWith(title, StringComparison.Ordinal) && GetWindowRect(h, out r) &&
                    bounds.Contains((r.Left + r.Right) / 2, (r.Top + r.Bottom) / 2)) return h;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// The title must match whole and case-sensitively; windows of any process are considered.
        /// </summary>
        public static IntPtr FindExplorer(string title) {
            foreach (IntPtr h in Windows("CabinetWClass", null))
                if (Title(h) == title) return h;
            return IntPtr.Zero;
        }

        // The display's number for people: its 1-based place in Screen.AllScreens.
        public static int DisplayNumber(Screen sc) {
            // Screens are matched by DeviceName; 0 means sc is no longer in the list.
            Screen[] all = Screen.AllScreens;
            for (int i = 0; i < all.Length; i++)
                if (all[i].DeviceName == sc.DeviceName) return i + 1;
            return 0;
        }

        // 2: the window is in front; 1: shown, but another window kept the
        // foreground; 0: nothing could be done.
        public static int Bring(IntPtr h, bool keepTopmost, out string why) {
            try {
                // A handle whose window has been destroyed fails here before any other call is
                // made.
                if (!IsWindow(h)) { why = "the window is gone"; return 0; }
                ShowWindow(h, IsIconic(h) ? SW_RESTORE : SW_SHOW);
                // The zero position and size are ignored because of NOMOVE and NOSIZE; only the
                // z-order changes.
                SetWindowPos(h, keepTopmost ? HWND_TOPMOST : HWND_TOP, 0, 0, 0, 0,
                    SWP_NOMOVE | SWP_NOSIZE | SWP_SHOWWINDOW);
                // The return value is ignored; the result comes from reading the foreground back,
                // because the system may refuse the request.
                SetForegroundWindow(h);
                if (GetForegroundWindow() == h) { why = "it is the foreground window"; return 2; }
                why = "another window kept the foreground";
                return 1;
            } catch (Exception e) {
                why = e.Message;
                return 0;
            }
        }

        /// <summary>
        /// Only result 2 reads "yes". For example, ("clock", 2, 1, "another window kept the
        /// foreground") gives "clock on display 2 brought to front: no (another window kept the
        /// foreground)".
        /// </summary>
        public static string Line(string page, int display, int result, string why) {
            return page + " on display " + display + " brought to front: " +
                (result == 2 ? "yes" : "no") + " (" + why + ")";
        }
    }
}
