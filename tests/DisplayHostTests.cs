using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace KueSync.Tests {
    // Each job driven through DisplayHost.Tick, as the tray's timer calls it, or through
    // the tray's menu, against the Leader stand-in. Each test has pages of its own, since
    // DisplayHost keeps its placements and their history across tests.
    public class DisplayHostTests : IClassFixture<Leader> {
        /// <summary>
        /// The id the tests expect for the attached non-primary display; placements on it are
        /// logged as 1024x768.
        /// </summary>
        const string Second = "w-1024x768-R0";
        readonly Leader leader;
        /// <summary>
        /// xUnit builds a new instance for each test, so lines printed by earlier tests are never
        /// searched.
        /// </summary>
        int from;

        public DisplayHostTests(Leader leader) {
            this.leader = leader;
            from = leader.Count;
        }

        // Ticks until the Leader prints a line that starts with `start`; its index, or -1.
        int TickUntil(string start) {
            // Gives up after 5 ticks, each followed by a wait of up to 500 ms, so a little over
            // 2.5 s in all.
            for (int i = 0; i < 5; i++) {
                DisplayHost.Tick(leader.Url);
                int at = leader.Find(from, start, 500);
                if (at >= 0) return at;
            }
            return -1;
        }

        // The hosted map of the first report after line `after`.
        string HostedAfter(int after) {
            string report = leader[leader.Find(after, "report ", 2000)];
            // The pattern stops at the first closing brace, which fits only while the hosted map
            // holds plain string values.
            return Regex.Match(report, "\"hosted\":\\{[^}]*\\}").Value;
        }

        [Fact]
        public void QuitClosesThePlacedTwinsOnly_CloseScreensThePrimaryPages() {
            leader.Say("seconds notes", "assign second-notes " + Second, "assign golight " + Second,
                "open golight", "open second-notes");
            Assert.True(TickUntil("event second-notes: placed full-screen") >= 0);
            int mark = leader.Count;
            // After a quit, the next report is expected to keep golight on Second but to drop the
            // placed twin second-notes.
            TrayApp.Quit(new NotifyIcon());
            DisplayHost.Tick(leader.Url);
            string hosted = HostedAfter(mark);
            Assert.Contains("\"golight\":\"" + Second + "\"", hosted);
            Assert.DoesNotContain("second-notes", hosted);

            mark = leader.Count;
            // CloseAll is then expected to remove golight as well.
            DisplayHost.CloseAll();
            DisplayHost.Tick(leader.Url);
            Assert.DoesNotContain("golight", HostedAfter(mark));
        }

        [Fact]
        public void ReportsTheDisplaysOnChange_AgainWhenLost_RetriesAFailedPost() {
            leader.Say("forget");
            int report = TickUntil("report ");
            Assert.Contains("{\"id\":\"builtin\",", leader[report]);
            Assert.Contains("{\"id\":\"" + Second + "\",", leader[report]);
            Assert.Contains("\"two\":true}", leader[report]);
            int mark = leader.Count;
            // A tick with nothing changed must not send another report within 500 ms.
            DisplayHost.Tick(leader.Url);
            Assert.Equal(-1, leader.Find(mark, "report ", 500));

            leader.Say("forget");
            DisplayHost.Tick(leader.Url);
            // A tick against port 1, where the test expects the post to fail, comes between the
            // two ticks; the tick after it on the real Url must still send a report.
            DisplayHost.Tick("http://localhost:1");
            mark = leader.Count;
            DisplayHost.Tick(leader.Url);
            Assert.True(leader.Find(mark, "report ", 1000) >= 0);
        }

        [Fact]
        public void PlacesAnAssignedPageInEdgeOnItsDisplay() {
            leader.Say("assign clock " + Second, "open clock");
            int placed = TickUntil("event clock: placed full-screen on " + Second + " (1024x768)");
            Assert.True(placed >= 0);
            // A placed page is expected to be requested with hosted=1.
            Assert.True(leader.Find(from, "page /clock?hosted=1", 5000) >= 0);
            Assert.Contains("\"clock\":\"" + Second + "\"", HostedAfter(placed));
        }

        [Fact]
        public void ChoosingAPlacedPageAgainClosesIt() {
            leader.Say("assign kuelights " + Second, "open kuelights");
            Assert.True(TickUntil("event kuelights: placed full-screen") >= 0);
            // Choosing the page again while it is placed is expected to close it.
            leader.Say("open kuelights");
            int closed = TickUntil("event kuelights: closed (chosen again while placed)");
            Assert.True(closed >= 0);
            Assert.DoesNotContain("kuelights", HostedAfter(closed));
        }

        [Fact]
        public void PrimaryOrMissingDisplayFallsBackToTheBrowser() {
            // "window" is expected to count as the primary display, and w-640x480-R3000 as not
            // attached; both pages fall back to the browser.
            leader.Say("assign kuelights window", "assign showflow w-640x480-R3000",
                "open kuelights", "open showflow");
            Assert.True(TickUntil("event showflow: assigned to w-640x480-R3000 but that display is not attached -> browser") >= 0);
            // A wait of 0 is used because the kuelights event is expected to be printed before the
            // showflow event that was just found.
            Assert.True(leader.Find(from, "event kuelights: assigned to the primary display -> browser", 0) >= 0);
        }

        [Fact]
        public void OpenFromTheLeaderGoesFullScreenOnThePrimary() {
            leader.Say("openfull notes");
            Assert.True(TickUntil("event notes: placed full-screen on the primary display builtin (opened from the Leader)") >= 0);
            Assert.True(leader.Find(from, "page /notes?full=1", 5000) >= 0);
        }

        [Fact]
        public void TwinOpensAtItsOwnPathAndClosesWhenDropped() {
            leader.Say("seconds clock", "assign second-clock " + Second, "open second-clock");
            Assert.True(TickUntil("event second-clock: placed full-screen on " + Second) >= 0);
            // A twin is expected to be requested at its page's path plus /2.
            Assert.True(leader.Find(from, "page /clock/2?hosted=1", 5000) >= 0);
            // "seconds" with no pages empties the twin list, which should close the placed twin.
            leader.Say("seconds");
            int closed = TickUntil("event second-clock: closed (removed from the Leader)");
            Assert.True(closed >= 0);
            Assert.DoesNotContain("second-clock", HostedAfter(closed));
        }

        [Fact]
        public void APlacementWithin5sOrAFourthWithin60sIsRefused() {
            leader.Say("assign showflow " + Second);
            // Each round places the page, closes it, and has a reopen refused within 5 s, then
            // sleeps 5 s; the test therefore runs at least 15 s. from is reset each round so that
            // the previous round's lines do not match.
            for (int i = 0; i < 3; i++) {
                from = leader.Count;
                leader.Say("open showflow");
                Assert.True(TickUntil("event showflow: placed full-screen") >= 0);
                leader.Say("open showflow");
                Assert.True(TickUntil("event showflow: closed") >= 0);
                leader.Say("open showflow");
                Assert.True(TickUntil("event showflow: open refused (placed ") >= 0);
                Thread.Sleep(5000);
            }
            // The fourth placement within the minute is expected to be refused with the count of
            // 3.
            leader.Say("open showflow");
            Assert.True(TickUntil("event showflow: open refused (placed 3 times in the last minute") >= 0);
        }

        [Fact]
        public void AGoneMirrorMeansTheFirstNonPrimaryDisplay() {
            // An assignment to a mirror id that is not attached is expected to place the twin on
            // Second.
            leader.Say("seconds golight", "assign second-golight x:w-dup-0-1", "open second-golight");
            Assert.True(TickUntil("event second-golight: placed full-screen on " + Second + " (1024x768)") >= 0);
        }

        [Fact]
        public void AFrontRequestForAMissingExplorerWindowSaysSo() {
            leader.Say("front No Such Folder");
            DisplayHost.Tick(leader.Url);
            // The event names a 6 s search, so the test waits up to 8 s for it.
            Assert.True(leader.Find(from, "event KueSync Files: File Explorer window for \"No Such Folder\" was not found within 6 s", 8000) >= 0);
        }
    }
}
