/*
 * Tests for the Takt and Day tabs, each of which drives an AppSession against an emulated D6500
 * display and checks both the app's text screen and the emulator's state and recorded commands.
 * The display is started before the app, so the app's scan on start can find it. Until and Shows
 * poll, because writes and the app's poll reach the other side only after a delay. IntervalFormat
 * changes the display's options through a separate Display client, the way another phone would,
 * and Count reads the unit count back from a screen.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using D6500Display;
using Valmezo.Models;
using Xunit;

namespace D6500.Tests
{
    // The Takt and Day counter tabs; addresses 127.0.63.x, 127.0.64.x and 127.0.65.x
    public class TaktDayTests
    {
        /// <summary>
        /// Polls the condition every 100 ms against the wall clock until it holds or the time runs
        /// out. The condition is then checked once more, so a failure shows up as an assertion.
        /// </summary>
        static void Until(Func<bool> done, int seconds = 60)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end) Thread.Sleep(100);
            Assert.True(done());
        }

        // the screen once it matches: the app shows some results only as its timers and poll run
        static string Shows(AppSession app, string pattern)
        {
            // Each "wait 1" lets the app's timers and poll run for a step, with at most 30 steps
            // before the match is asserted.
            for (int i = 0; i < 30 && !Regex.IsMatch(app.Screen, pattern); i++) app.Do("wait 1");
            Assert.Matches(pattern, app.Screen);
            return app.Screen;
        }

        // another phone sets the display's timers to interval format (in seconds)
        static void IntervalFormat(EmulatedDisplay disp)
        {
            var options = disp.Options;
            // Sets only bit 0 of byte 6 and keeps the other option bits as the display reported
            // them.
            options[6] |= 1;
            // Blocks on the task's Result, and the send must report success.
            Assert.True(new Display { IP = disp.Address, Pin = "0000" }.SetOptions(options).Result);
        }

        /// <summary>
        /// Captures the digits of the first label after the UnitCount_OnTapped frame, so "Frame
        /// (UnitCount_OnTapped)\n  Label \"6\"" gives 6. If there is no such label, the group is
        /// empty and int.Parse throws.
        /// </summary>
        static int Count(string screen) =>
            int.Parse(Regex.Match(screen, "Frame \\(UnitCount_OnTapped\\)\n *Label \"(\\d+)\"").Groups[1].Value);

        [Fact]
        public void Takt_ModeChange_ReloadTime_Reset_UnitCount_StartStop_CountFollowsTheDisplay()
        {
            using var displays = new Displays();
            var disp = displays.Start("127.0.63.2");
            IntervalFormat(disp);
            using var app = new AppSession("127.0.63.1");
            Shows(app, "Row 1 \"D6500\" \"127.0.63.2\"");   // found by the scan on start and saved

            // Changing mode asks for confirmation first, and the page appears only after "Yes".
            Assert.Contains("ALERT Alerts: Change mode to TAKT Timer? [Yes/No]", app.Do("go //takt"));
            Assert.StartsWith("=== pgTakt \"Takt\" //takt ===", app.Do("Yes"));
            // The mask keeps only the status bits that this check compares.
            Assert.Equal(0x23, disp.TimerStatus & 0x67);          // takt count, T2 in view
            Assert.Equal(0, disp.Options[6] & 1);                  // time format again
            Assert.Contains("GT2", disp.Commands.Select(c => c.Command));

            // reload time through the settime page (time format), back through tv
            Assert.StartsWith("=== pgSetTime", app.Do("tap T2ReloadTimeText_OnTapped"));
            // The two entered fields make up the 2-second time shown after SET.
            app.Do("enter #5 0");
            app.Do("enter #6 2");
            Assert.Contains("Label \"00.00:00:02.00\"", app.Do("tap SET"));
            // The reload write may reach the display after SET returns, so the test waits for it.
            Until(() => disp.T2Reload == TimeSpan.FromSeconds(2));

            // The count wraps at both ends: -1 from 0 gives 999999, and +1 from 999999 gives 0
            // again.
            Assert.Equal(999999, Count(app.Do("tap -1")));
            Assert.Equal(999999, disp.UnitCount);
            Assert.Equal(0, Count(app.Do("tap +1")));
            Assert.Equal(0, disp.UnitCount);

            Assert.StartsWith("PROMPT Set Count: Range 0-999999", app.Do("tap UnitCount_OnTapped"));
            Assert.Contains("ALERT Error: Value must be between 0 and 999999", app.Do("1000000"));
            app.Do("OK");
            Assert.Equal(0, disp.UnitCount);
            app.Do("tap UnitCount_OnTapped");
            // The prompt sets 5, then +1 makes it 6 on both the screen and the display.
            Assert.Equal(5, Count(app.Do("5")));
            Assert.Equal(6, Count(app.Do("tap +1")));
            Assert.Equal(6, disp.UnitCount);

            // reset: T2 back to its reload time, the count to 0, both read again
            Assert.Equal(0, Count(app.Do("tap Reset")));
            // The display's reset reloads T2 from its 2 s reload time.
            Assert.Equal(TimeSpan.FromSeconds(2), disp.T2Time);
            Shows(app, "Label \"T2  \"\n *Label \"00.00:00:02.00\"");

            // T2 runs and reloads every 2 s, one unit each time; the poll reads the display's count
            Assert.Contains("Button \"Pause\"", app.Do("tap Play"));
            Assert.Equal(1, disp.T2Flags & 1);
            int polled = disp.CountOf("GUC");
            // At one unit per 2 s reload, a count of 3 needs about 6 s, which fits well inside the
            // 60 s limit.
            Until(() => disp.UnitCount >= 3);
            // The pattern accepts any count of 3 to 9 or one with two digits.
            Shows(app, "Frame \\(UnitCount_OnTapped\\)\n *Label \"([3-9]|\\d\\d)\"");
            Assert.True(disp.CountOf("GUC") > polled);

            Assert.Contains("Button \"Play\"", app.Do("tap Pause"));
            Assert.Equal(0, disp.T2Flags & 1);
        }

        [Fact]
        public void Takt_ReloadTimeInIntervalFormat_ByNumericPrompt()
        {
            using var displays = new Displays();
            var disp = displays.Start("127.0.65.2");
            // The display is already in takt mode before the app starts, so no mode change prompt
            // comes up.
            disp.TimerStatus = 0x2b;                                // takt, T2 in view
            IntervalFormat(disp);
            string appData;
            // The first session finds and saves the display. Its app data then starts the second
            // session, which comes up with the display already known.
            using (var first = new AppSession("127.0.65.1"))
            {
                Shows(first, "Row 1 \"D6500\" \"127.0.65.2\"");
                appData = first.AppData;
            }

            using var app = new AppSession("127.0.65.1", appData);
            // In interval format, the reload time is shown as whole seconds, here 60.
            Assert.Matches("Label \"TAKT Interval\"\n *Label \"60\"", app.Screen);
            Assert.StartsWith("PROMPT Set Seconds: Range 0-999999 (60)", app.Do("tap T2ReloadTimeText_OnTapped"));
            // Text that is not a number is refused with the same range error.
            Assert.Contains("ALERT Error: Value must be between 0 and 999999", app.Do("abc"));
            app.Do("OK");
            app.Do("tap T2ReloadTimeText_OnTapped");
            // A value of 7 seconds is shown at once and then written to the display's T2 reload.
            Assert.Matches("Label \"TAKT Interval\"\n *Label \"7\"", app.Do("7"));
            Until(() => disp.T2Reload == TimeSpan.FromSeconds(7));
        }

        [Fact]
        public void Day_ModeChange_DayCount_Direction_Reset()
        {
            using var displays = new Displays();
            var disp = displays.Start("127.0.64.2");
            using var app = new AppSession("127.0.64.1");
            Shows(app, "Row 1 \"D6500\" \"127.0.64.2\"");   // found by the scan on start and saved

            // Without IntervalFormat, this display starts in time format. Taking Day mode switches
            // it to interval format in days.
            Assert.Contains("ALERT Alerts: Change mode to Day Counter? [Yes/No]", app.Do("go //day"));
            Assert.StartsWith("=== pgDay \"Day\" //day ===", app.Do("Yes"));
            Assert.Equal(1, disp.TimerStatus & 7);                 // timer mode
            Assert.Equal(0x09, disp.Options[6] & 0x0f);            // interval format, in days
            // This reads bit 0 of argument 6 in the most recent ST1 command. Last throws if no ST1
            // was sent.
            Assert.Equal(1, disp.Commands.Last(c => c.Command == "ST1").Args[6] & 1);   // started

            Assert.StartsWith("PROMPT Set Day Count: 0-9999", app.Do("tap DailyCounterTapped"));
            // The day count is capped at 9999, one lower than the count limits.
            Assert.Contains("ALERT Error: Value must be between 0 and 9999", app.Do("10000"));
            app.Do("OK");
            app.Do("tap DailyCounterTapped");
            Assert.Matches("Frame \\(DailyCounterTapped\\)\n *Label \"12\"", app.Do("12"));
            // 12 days counting down, so by the time of the check T1 holds between 11 and 12 days.
            Assert.InRange(disp.T1Time.TotalDays, 11, 12);
            Assert.Equal(1, disp.T1Flags & 3);                     // running, counting down

            string up = app.Do("tap btnT1Direction_Tapped");
            Assert.Contains("Button \"Count Up\"", up);
            Assert.Matches("Frame \\(DailyCounterTapped\\)\n *Label \"12\"", up);
            // After the direction flip the label still reads 12, and T1 now holds 12 to 13 days
            // counting up.
            Assert.InRange(disp.T1Time.TotalDays, 12, 13);
            Assert.Equal(3, disp.T1Flags & 3);

            Assert.Matches("Frame \\(DailyCounterTapped\\)\n *Label \"0\"", app.Do("tap Reset"));
            // Reset leaves T1 near zero. The bound of one minute allows for time that runs before
            // the read.
            Assert.True(disp.T1Time < TimeSpan.FromMinutes(1));
        }
    }
}
