/*
 * Tests for the Timer tab and its settings pages, run against an emulated display, with checks on
 * both the app's text screen and the emulator's flags, times, option bytes and recorded commands.
 * Shows builds the regex for a tapped time label, WaitFor lets the app poll until the screen
 * matches, and Until waits on emulator state. The first test covers start, stop, reset, set time,
 * direction and timer focus, plus interval-format prompts. The second test sets format, on-zero
 * and button options, then checks that a save command follows the last change on leaving.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Valmezo.Models;
using Xunit;

namespace D6500.Tests
{
    // The Timer tab and the timer, on-zero and button settings; addresses 127.0.51.x and 127.0.52.x
    public class TimerTests
    {
        /// <summary>
        /// The text is escaped so that its dots match literally, while the tapped name goes into
        /// the pattern as given. An optional "RELOAD TIME" label may sit between the frame and the
        /// value.
        /// </summary>
        static string Shows(string tapped, string text) => $@"\({tapped}\)\n *(Label ""RELOAD TIME""\n *)?Label ""{Regex.Escape(text)}""";

        static string WaitFor(AppSession app, string pattern, int seconds = 30)
        {
            // Each "wait 1" step lets the app poll, up to the given number of steps.
            for (int i = 0; i < seconds && !Regex.IsMatch(app.Screen, pattern); i++) app.Do("wait 1");
            Assert.Matches(pattern, app.Screen);
            return app.Screen;
        }

        static void Until(Func<bool> arrived, int seconds = 20)
        {
            // A Stopwatch measures the time here, with 20 s allowed by default.
            var clock = Stopwatch.StartNew();
            while (!arrived() && clock.Elapsed.TotalSeconds < seconds) Thread.Sleep(100);
            Assert.True(arrived());
        }

        [Fact]
        public void Timer_StartStopResetSetTimeDirectionFocus_ReloadPromptRefusesOutOfRange()
        {
            using var displays = new Displays();
            var disp = displays.Start("127.0.51.2");
            using var app = new AppSession("127.0.51.1");
            // The first wait gives the scan on start time to list the display.
            Assert.Contains("\"127.0.51.2\"", app.Do("wait 1"));

            Assert.Contains("ALERT Alerts: Change mode to Timer? [Yes/No]", app.Do("go //timer"));
            Assert.Matches(Shows("T1Time_Tapped", "00.00:05:00.00"), app.Do("Yes"));
            Assert.Equal(1, disp.TimerStatus & 7);

            Assert.Contains("Button \"Pause\" (btnT1StartStop_Tapped)", app.Do("tap btnT1StartStop_Tapped"));
            Assert.Equal(1, disp.T1Flags & 1);
            // After 2 s of counting down from 5 minutes, the screen shows 04:4x or 04:5x.
            Assert.Matches(@"\(T1Time_Tapped\)\n *Label ""00\.00:04:[45]\d\.\d\d""", app.Do("wait 2"));
            Assert.Contains("Button \"Play\" (btnT1StartStop_Tapped)", app.Do("tap btnT1StartStop_Tapped"));
            Assert.Equal(0, disp.T1Flags & 1);
            // Reset puts both the screen and the display back to the 5-minute time.
            Assert.Matches(Shows("T1Time_Tapped", "00.00:05:00.00"), app.Do("tap btnT1Reset_Tapped"));
            Assert.Equal(TimeSpan.FromMinutes(5), disp.T1Time);

            // the settime page and back: the new time is what the display, the screen and the next ST1 hold
            Assert.Contains("Label \"Set Elapsed Time\"", app.Do("tap T1Time_Tapped"));
            // The entered field gives the 2-minute time shown after SET.
            app.Do("enter #5 2");
            Assert.Matches(Shows("T1Time_Tapped", "00.00:02:00.00"), app.Do("tap SET"));
            Assert.Contains("Button \"Count Up\" (btnT1Direction_Tapped)", app.Do("tap btnT1Direction_Tapped"));
            Assert.Equal(2, disp.T1Flags & 2);
            Assert.Equal(TimeSpan.FromMinutes(2), disp.T1Time);

            Assert.Contains("Label \"Set Reload Time\"", app.Do("tap T1ReloadTime_Tapped"));
            app.Do("enter #5 7");
            Assert.Matches(Shows("T1ReloadTime_Tapped", "00.00:07:00.00"), app.Do("tap SET"));
            Until(() => disp.T1Reload == TimeSpan.FromMinutes(7));

            Assert.Contains("Ellipse filled (ViewTimer2_OnClicked)", app.Do("tap ViewTimer2_OnClicked"));
            // Focus on Timer 2 shows in the masked status bits as 0x20.
            Assert.Equal(0x20, disp.TimerStatus & 0x60);
            WaitFor(app, Shows("T2Time_Tapped", "00.00:01:00.00"));   // the poll reads the timer now in view

            // another phone turns on the interval format; the poll brings it, and times are then asked for by a prompt
            var options = disp.Options;
            options[6] |= 1;
            Assert.True(new Display { IP = "127.0.51.2", Pin = "0000" }.SetOptions(options).Result);
            // In interval format, T2's one-minute reload time is shown as 60 seconds.
            WaitFor(app, Shows("T2ReloadTime_Tapped", "60"));
            Assert.Contains("PROMPT Set Seconds: Range 0-999999 (60)", app.Do("tap T2ReloadTime_Tapped"));
            Assert.Contains("ALERT Error: Value must be between 0 and 999999 [OK]", app.Do("1000000"));
            app.Do("OK");
            app.Do("tap T2ReloadTime_Tapped");
            // The new 90 s value is shown at once. The display may only get it later, so Until
            // waits for it.
            Assert.Matches(Shows("T2ReloadTime_Tapped", "90"), app.Do("90"));
            Until(() => disp.T2Reload == TimeSpan.FromSeconds(90));
        }

        [Fact]
        public void TimerSettings_OnZero_Buttons_SentAndSavedOnLeaving_DebounceOutOfRangeRefused()
        {
            using var displays = new Displays();
            var disp = displays.Start("127.0.52.2");
            // The display already starts in Timer mode, so going to the timer tab gives no mode
            // change prompt.
            disp.TimerStatus = (byte)Display.TmrMode.Timer;
            using var app = new AppSession("127.0.52.1");
            Assert.Contains("\"127.0.52.2\"", app.Do("wait 1"));
            Assert.Contains("=== pgTimer", app.Do("go //timer"));

            Assert.Contains("=== TimerSettings", app.Do("tap TimeOptions_Tapped"));
            Assert.Contains("ACTIONS Display Format: 1) As Time 2) As Interval (Cancel)", app.Do("tap TimeFormat_Tapped"));
            app.Do("2");
            Assert.Contains("ACTIONS Interval Unit: 1) Hundredths Of Secs 2) Seconds 3) Minutes", app.Do("tap IntervalUnit_Tapped"));
            string settings = app.Do("3");
            Assert.Contains("Label \"As Interval\"", settings);
            Assert.Contains("Label \"Minutes\"", settings);
            Assert.Contains("Switch on (SuppressLeadingZero_Tapped)", app.Do("toggle SuppressLeadingZero_Tapped"));
            // Because << binds tighter than |, 0x10 | 2 << 1 | 1 is 0x10 | 0x04 | 0x01, which is
            // 0x15.
            Assert.Equal(0x10 | 2 << 1 | 1, disp.Options[6]);   // leading zero off, minutes, interval

            Assert.Contains("Switch on (IsFlashToggle_Tapped)", app.Do("tap OnZeroEvent_Tapped"));
            app.Do("tap ChimeSelector_Tapped");
            app.Do("3");
            app.Do("toggle IsFlashToggle_Tapped");
            app.Do("toggle IsReloadContinueToggle_Tapped");
            app.Do("toggle StartNextTimerToggle_Tapped");
            string onZero = app.Do("toggle IsCountUpToggle_Tapped");
            Assert.Contains("Label \"Chime Continuous\"", onZero);
            Assert.Contains("Switch on (IsReloadToggle_Tapped)", onZero);
            // With flash now off, the expected byte is 0x40 | 0x20 | 0x10 | 0x08 | 2, which is
            // 0x7A.
            Assert.Equal(0x40 | 0x20 | 0x10 | 0x08 | 2, disp.Options[7]);   // count up, start next, continue, reload, chime continuous

            app.Do("back");
            Assert.Contains("=== ButtonSettings", app.Do("tap Buttons_Tapped"));
            // The prompt offers the current value, 5, as its default.
            Assert.Contains("PROMPT Button Debounce Time (ms): Range 0-255 (5)", app.Do("tap DebounceTime_Tapped"));
            Assert.Contains("ALERT Error: Value must be between 0 and 255 [OK]", app.Do("300"));
            app.Do("OK");
            // The refused 300 leaves byte 13 at 5.
            Assert.Equal(5, disp.Options[13]);
            app.Do("tap DebounceTime_Tapped");
            app.Do("40");
            app.Do("tap Input1Type_Tapped");
            app.Do("2");
            app.Do("tap Input2State_Tapped");
            string buttons = app.Do("2");
            Assert.Matches("(?s)Label \"40\".*\"Normally Closed\".*\"Momentary\".*\"Normally Open\".*\"Change Of State\"", buttons);
            // The range 13..16 covers bytes 13 to 15: the debounce time of 40 and the two input
            // choices.
            Assert.Equal(new byte[] { 40, 1, 2 }, disp.Options[13..16]);
            app.Do("back");

            // Each of these pages must open and then go back without changing anything the test
            // checks.
            foreach (var (link, page) in new[] { ("ChimeTimes_Tapped", "Label lblT1Category \"Timer 1\""), ("ChimeSettings_Tapped", "=== ChimeSettings"), ("ViewSettings_Tapped", "=== ViewSettings") })
            {
                Assert.Contains(page, app.Do("tap " + link));
                app.Do("back");
            }
            Assert.Contains("=== pgTimer", app.Do("back"));
            // Only the SO and OSE commands count here, and the latest of them must be OSE, so the
            // save comes after every option write. Last throws if neither was sent.
            Until(() => disp.Commands.Last(c => c.Command is "SO " or "OSE").Command == "OSE");   // the last change saved on leaving
        }
    }
}
