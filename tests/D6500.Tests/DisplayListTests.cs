/*
 * Drives the app's display list screen against displays started on loopback addresses: adding one
 * by IP, the automatic and manual subnet scans, and the per-display menu for single display mode
 * and deletion. Each test starts its displays before opening an AppSession, sends it text commands
 * with Do and asserts on the text it returns, which is a prompt, an alert or a page dump. A second
 * AppSession given the first one's AppData folder shows what the app kept between starts.
 */
using Xunit;

namespace D6500.Tests
{
    // Adding a display by IP, scanning, and picking a display; the phone on 127.0.22-24.1, displays on 127.0.23.x and 127.0.24.x
    public class DisplayListTests
    {
        [Fact]
        public void AddByIp_ChecksThePin_SavesAndLists_RefusesABadOrSilentAddress()
        {
            using var displays = new Displays();
            // Lobby wants pin 1234, which the app does not know yet, so adding it has to go
            // through the pin prompt further down.
            var lobby = displays.Start("127.0.23.2", pin: 1234, name: "Lobby");
            using var app = new AppSession("127.0.22.1");

            // Each Do answers with what the app shows next, so a prompt or alert is matched by its
            // leading text and the reply to it is the next Do.
            Assert.StartsWith("PROMPT Manually add a Display: Enter the IP Address", app.Do("tap +"));
            // Text that is not an address gets an alert; OK closes it and the + tap has to be
            // repeated.
            Assert.StartsWith("ALERT Alert: Please provide a valid ip address", app.Do("abc"));
            app.Do("OK");
            app.Do("tap +");
            Assert.Contains("ALERT Alert: Display did not respond at this IP address", app.Do("127.0.23.9"));
            app.Do("OK");

            app.Do("tap +");
            // The display is reached but refuses the pin the app tried, so the app asks for it;
            // answering 1234 adds the row.
            Assert.Contains("PROMPT Set Pin: Display responded: incorrect pin", app.Do("127.0.23.2"));
            Assert.Contains("Row 1 \"Lobby\" \"127.0.23.2\"", app.Do("1234"));
            // The pin typed only authenticates the app; the display keeps the pin it already had.
            Assert.Equal(1234, lobby.Pin);
            // Exactly one GO is expected, so adding the display reads its options once and no
            // more.
            Assert.Equal(1, lobby.CountOf("GO "));   // the new display's options are read once

            // A new session on the same AppData must list Lobby without adding it again, which
            // shows the add was saved.
            using var again = new AppSession("127.0.22.1", app.AppData);
            Assert.Contains("Row 1 \"Lobby\" \"127.0.23.2\"", again.Do("go //displays"));
        }

        [Fact]
        public void Scan_UdpThenTcp_FindsEveryDisplayOnThePhonesSubnet()
        {
            using var displays = new Displays();
            displays.Start("127.0.24.2");
            // Only the phone's own /24 is scanned, so this display must never show up in any
            // result.
            displays.Start("127.0.25.2");   // another /24: never scanned
            using var app = new AppSession("127.0.24.1");
            // an empty list scans by itself on start
            Assert.Contains("\"127.0.24.2\"", app.Do("wait 1"));

            // This display starts after the automatic scan, so only the Search tap below can list
            // it.
            displays.Start("127.0.24.30", pin: 1234, name: "Lobby");
            string udp = app.Do("tap Search");
            Assert.Contains("\"127.0.24.30\"", udp);
            // A progress bar at 1 under the UDP label means that scan ran to the end before the
            // reply was taken.
            Assert.Matches("Label \"UDP\"\\n *ProgressBar 1\\n", udp);

            // The UDP scan is finished by now, so only the TCP sweep of the subnet can find this
            // one.
            displays.Start("127.0.24.200");   // after the UDP scan: only the TCP scan can find it
            string tcp = app.Do("tap TCP");
            Assert.Contains("\"127.0.24.200\"", tcp);
            Assert.Matches("Label \"TCP\"\\n *ProgressBar 1\\n", tcp);
            Assert.Contains("ListView 3 rows", tcp);
            Assert.DoesNotContain("127.0.25.2", tcp);
        }

        [Fact]
        public void PickADisplay_SingleDisplayMode_Delete_DeleteAll()
        {
            using var displays = new Displays();
            var timer = displays.Start("127.0.26.2", name: "Hall");
            // This status makes single display mode open the Timer page that is asserted further
            // down.
            timer.TimerStatus = 1;
            displays.Start("127.0.26.3", name: "Gym");
            using var app = new AppSession("127.0.26.1");
            // The list is rendered first so the rows exist before one is selected.
            app.Do("show");

            string menu = app.Do("select lstVw_DisplayList_ItemSelected 127.0.26.2");
            Assert.Contains("Button \"SINGLE DISPLAY MODE\"", menu);
            // CANCEL closes the per-display menu and does nothing to the display.
            Assert.DoesNotContain("Button \"SINGLE DISPLAY MODE\"", app.Do("tap CANCEL"));

            app.Do("select lstVw_DisplayList_ItemSelected 127.0.26.2");
            string single = app.Do("tap SINGLE DISPLAY MODE");
            // Single display mode jumps to the timer tab and names the display chosen.
            Assert.StartsWith("=== pgTimer \"Timer\" //timer ===", single);
            Assert.Matches("Label \"Single Display Mode: \"\n *Label \"Hall\"", single);

            app.Do("go //displays");
            app.Do("select lstVw_DisplayList_ItemSelected 127.0.26.3");
            // Deleting asks first, naming the display and its address.
            Assert.StartsWith("ALERT Confirm: Delete display 'Gym' (127.0.26.3)?", app.Do("tap DELETE"));
            string one = app.Do("OK");
            // Only Hall is left after Gym is confirmed.
            Assert.Contains("ListView 1 rows", one);

            string all = app.Do("tap ALL DISPLAYS");
            // ALL DISPLAYS leaves single display mode, so its button is gone from the screen.
            Assert.DoesNotContain("SINGLE DISPLAY MODE", all);
            // With all displays chosen, DELETE asks about every display and offers YES and NO.
            Assert.StartsWith("ALERT Confirm: Delete all displays? [YES/NO]", app.Do("tap DELETE"));
            Assert.Contains("ListView 0 rows", app.Do("YES"));
            // With the list empty, choosing all displays is refused with a toast.
            Assert.Contains("TOAST At least one display must be active", app.Do("tap ALL DISPLAYS"));
        }
    }
}
