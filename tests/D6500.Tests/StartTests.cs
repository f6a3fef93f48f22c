/*
 * Covers the app's start, its status polling and leaving it. The first start with nothing saved
 * opens the display list; a second session on the same AppData opens the saved display's mode tab.
 * Polling is checked by changing the display from outside and by stopping and restarting it while
 * the status image is watched. A final test checks the exit prompt on a root page.
 */
using System;
using Valmezo.Models;
using Xunit;

namespace D6500.Tests
{
    // Start, status and polling, and leaving the app; addresses 127.0.21.x
    public class StartTests
    {
        [Fact]
        public void Start_OpensDisplaysWhenNoneIsSaved_ThenTheSavedDisplaysModeTab()
        {
            using var displays = new Displays();
            var disp = displays.Start("127.0.21.2");
            // The Timer mode makes the second start open the timer tab.
            disp.TimerStatus = (byte)Display.TmrMode.Timer;

            string appData;
            using (var first = new AppSession("127.0.21.1"))
            {
                // With no display saved yet, the app starts on the display list.
                Assert.StartsWith("=== pgDisplayList \"Displays\" //displays ===", first.Screen);
                Assert.Contains("Row 1 \"D6500\" \"127.0.21.2\"", first.Do("show"));
                appData = first.AppData;
            }

            using var second = new AppSession("127.0.21.1", appData);
            // Given the first session's AppData, the app opens the saved display's mode tab
            // instead.
            Assert.StartsWith("=== pgTimer \"Timer\" //timer ===", second.Screen);
        }

        [Fact]
        public void Status_FollowsTheDisplayThroughThePoll_RedWhenItStopsAnswering_GreenAgain()
        {
            using var displays = new Displays();
            var disp = displays.Start("127.0.21.3");
            disp.TimerStatus = (byte)Display.TmrMode.Timer;
            string appData;
            using (var first = new AppSession("127.0.21.1"))
                appData = first.AppData;

            using var app = new AppSession("127.0.21.1", appData);
            Assert.Contains("Image ConnectionStatusImg green_status", app.Screen);
            Assert.Contains("Label \"00.00:05:00.00\"", app.Screen);

            // another phone sets timer 1 on the display; the poll brings it to this screen
            var otherPhone = new Display { IP = "127.0.21.3", Pin = "0000" };
            // A Display model talking straight to the display stands for a second phone changing
            // timer 1.
            Assert.True(otherPhone.SetTimer(Display.TmrView.T1, TimeSpan.FromSeconds(42)).Result);
            // Within four seconds the poll must bring the new timer value to this screen.
            Assert.Contains("Label \"00.00:00:42.00\"", app.Do("wait 4"));

            disp.Stop();
            // After the display stops answering, the status turns red within twelve seconds.
            Assert.Contains("Image ConnectionStatusImg red_status", app.Do("wait 12"));
            disp.Start();
            // Once it answers again, the status goes back to green.
            Assert.Contains("Image ConnectionStatusImg green_status", app.Do("wait 12"));
        }

        [Fact]
        public void Back_OnARootPage_AsksToLeave_NoStays_YesClosesTheApp()
        {
            using var app = new AppSession("127.0.21.1");
            // Back on a root page asks before closing; No stays on the display list, and Yes
            // closes the app.
            Assert.Contains("ALERT Exit: Do you want to close the app? [Yes/No]", app.Do("back"));
            Assert.StartsWith("=== pgDisplayList", app.Do("No"));
            app.Do("back");
            Assert.Contains("APP CLOSED", app.Do("Yes"));
            Assert.True(app.Exited());
        }
    }
}
