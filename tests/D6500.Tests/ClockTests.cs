/*
 * Drives the Clock tab through AppSession against two emulated displays per test, and checks what
 * the app sent using each display's command log, options and clock. The first test switches the
 * displays from takt to clock mode, sets and matches the time, and limits changes to one display
 * in single display mode. The second test walks through the clock options, chime volume, chime
 * times and view settings. It checks the values stored on every display and the save made when the
 * pages are left.
 */
using System;
using D6500Display;
using Xunit;

namespace D6500.Tests
{
    // The Clock tab and the clock, chime, chime-time and view settings; addresses 127.0.43.x and 127.0.44.x
    public class ClockTests
    {
        // the display's clock (seconds since 1970, local) is within a few seconds of the time of day t
        static bool Near(EmulatedDisplay d, TimeSpan t)
        {
            // The modulo keeps only the time of day, and the Min takes the shorter way round
            // midnight. For example, a clock at 86398 (23:59:58) against t = 00:00:01 gives diff
            // 86397, then Min(86397, 3) = 3, which is near.
            long diff = Math.Abs(d.ClockSeconds % 86400 - (long)t.TotalSeconds);
            return Math.Min(diff, 86400 - diff) <= 5;
        }

        [Fact]
        public void Clock_OffersClockMode_ReadsTheClock_SetsItOnTheDisplaysInUse()
        {
            using var displays = new Displays();
            var hall = displays.Start("127.0.43.2", name: "Hall");
            var gym = displays.Start("127.0.43.3", name: "Gym");
            // Both displays start with 3 in the low three bits. Switching to clock mode must bring
            // those bits back to 0 on both.
            hall.TimerStatus = gym.TimerStatus = 3;   // takt
            using var app = new AppSession("127.0.43.1");
            // The Displays list must show both displays before anything is sent to them.
            Assert.Contains("ListView 2 rows", app.Do("wait 1"));

            Assert.Contains("ALERT Alerts: Change mode to Clock? [Yes/No]", app.Do("go //clock"));
            Assert.Matches("Label \"\\d\\d:\\d\\d:\\d\\d\" \\(EditClockTime_Tapped\\)", app.Do("Yes"));
            Assert.Equal(0, hall.TimerStatus & 7);
            Assert.Equal(0, gym.TimerStatus & 7);
            Assert.True(hall.CountOf("SO ") == 1 && gym.CountOf("SO ") == 1);
            Assert.True(hall.CountOf("GRT") + gym.CountOf("GRT") >= 1);

            Assert.Contains("PROMPT Set Clock Time: e.g. 11:45:03 AM", app.Do("tap EditClockTime_Tapped"));
            // A rejected time sends nothing, so the SRT count checked after dismissing the alert
            // stays 0.
            Assert.Contains("ALERT Set Clock Time: Invalid format for '9:75 '", app.Do("9:75 AM"));
            app.Do("OK");
            Assert.Equal(0, hall.CountOf("SRT") + gym.CountOf("SRT"));
            app.Do("tap EditClockTime_Tapped");
            Assert.Contains("Label \"23:45:03\"", app.Do("11:45:03 PM"));
            var set = new TimeSpan(23, 45, 3);
            Assert.True(Near(hall, set) && Near(gym, set));

            // the poll re-reads the display's clock (every 10 polls): the shown time moves on with it
            string shown = app.Screen;
            // This allows at most 12 waits of 5 s, about a minute, for the shown time to move off
            // 23:45:03. The pattern then accepts 23:45:04 through 23:45:59.
            for (int i = 0; i < 12 && shown.Contains("Label \"23:45:03\""); i++) shown = app.Do("wait 5");
            Assert.Matches("Label \"23:45:(0[4-9]|[1-5]\\d)\"", shown);

            app.Do("tap Match Phone Time");
            Assert.True(Near(hall, DateTime.Now.TimeOfDay) && Near(gym, DateTime.Now.TimeOfDay));

            // single display mode: the clock and its settings act on the selected display only; X leaves it
            app.Do("go //displays");
            app.Do("select lstVw_DisplayList_ItemSelected 127.0.43.3");
            Assert.Matches("Label \"Single Display Mode: \"\n *Label \"Gym\"", app.Do("tap SINGLE DISPLAY MODE"));
            // Counts restart here, so the checks below see only what single display mode sent.
            hall.ClearCommands();
            gym.ClearCommands();
            app.Do("tap ClockOptions_Tapped");
            Assert.Contains("Switch on (Format_Tapped)", app.Do("toggle Format_Tapped"));
            app.Do("back");
            app.Do("tap Match Phone Time");
            Assert.True(gym.CountOf("SO ") == 1 && gym.CountOf("SRT") == 1);
            Assert.True(hall.CountOf("SO ") == 0 && hall.CountOf("SRT") == 0);
            Assert.Equal(1, gym.Options[0] & 1);

            Assert.DoesNotContain("Single Display Mode", app.Do("tap X"));
            app.Do("tap Match Phone Time");
            // Counts add up from the clear above: Gym's SRT from single display mode plus this one
            // makes 2, while Hall gets only this one.
            Assert.True(gym.CountOf("SRT") == 2 && hall.CountOf("SRT") == 1);
        }

        [Fact]
        public void ClockSettings_SendEachOptionAndChimeTimeToEveryDisplay_SaveOnLeaving()
        {
            using var displays = new Displays();
            var all = new[] { displays.Start("127.0.44.2"), displays.Start("127.0.44.3") };
            using var app = new AppSession("127.0.44.1");
            Assert.Contains("ListView 2 rows", app.Do("wait 1"));
            app.Do("go //clock");

            Assert.StartsWith("=== ClockSettings", app.Do("tap ClockOptions_Tapped"));
            Assert.Contains("Switch on (Format_Tapped)", app.Do("toggle Format_Tapped"));
            Assert.Contains("Switch on (SuppressLeadingZero_Tapped)", app.Do("toggle SuppressLeadingZero_Tapped"));
            foreach (var d in all)
            {
                Assert.Equal(0x05, d.Options[0] & 0x05);   // 24 hr, leading zeroes suppressed
                Assert.Equal(4, d.Options[11]);            // each display keeps its own size
            }

            app.Do("tap ChimeSettings_Tapped");
            Assert.StartsWith("PROMPT Internal Chime Volume: Range 0-9", app.Do("tap internalChimeVol_Tapped"));
            Assert.Contains("ALERT Error: Value must be between 0 and 9", app.Do("12"));
            app.Do("OK");
            // The rejected 12 leaves the volume at 8. The volume is held in bits 2 to 5 of
            // Options[8], so a stored 28 reads back as (28 >> 2) & 15 = 7.
            Assert.All(all, d => Assert.Equal(8, (d.Options[8] >> 2) & 15));
            app.Do("tap internalChimeVol_Tapped");
            Assert.Contains("Label \"7\"", app.Do("7"));
            Assert.All(all, d => Assert.Equal(7, (d.Options[8] >> 2) & 15));
            app.Do("back");

            Assert.Contains("Label lblT1Category \"Clock\"", app.Do("tap ChimeTimes_Tapped"));
            app.Do("tap Chime1_Tapped");
            // The alert repeats the input in capitals.
            Assert.Contains("ALERT Set Clock Time: Invalid format for 'XYZ'", app.Do("xyz"));
            app.Do("OK");
            app.Do("tap Chime1_Tapped");
            Assert.Contains("Label \"22:30:00\"", app.Do("10:30 PM"));
            app.Do("tap Chime2_Tapped");
            Assert.Contains("Label \"00:15:00\"", app.Do("12:15 AM"));   // the twelve o'clock hour AM is past midnight
            app.Do("back");
            // Both chime times are checked on every display after going back from the chime times
            // page.
            Assert.All(all, d => Assert.Equal(new TimeSpan(22, 30, 0), d.ChimeTimes[0]));
            Assert.All(all, d => Assert.Equal(new TimeSpan(0, 15, 0), d.ChimeTimes[1]));

            string view = app.Do("tap ViewSettings_Tapped");
            Assert.Matches("Label \"Four Digit\"(.|\n)*Label \"Seconds\"(.|\n)*Label \"Hours\"", view);
            Assert.Contains("ACTIONS Smallest Time Unit: 1) Hundredths Of Secs 2) Seconds 3) Minutes", app.Do("tap SmallestUnit_Tapped"));
            Assert.Contains("Label \"Minutes\"", app.Do("Minutes"));
            app.Do("tap LargestUnit_Tapped");
            Assert.Contains("Label \"Days2Digit\"", app.Do("Days2Digit"));
            // The shift binds before the OR, so the expected value is 2 | 32 = 34. The smallest
            // unit lies below bit 3 and the largest from bit 3 up, inside the mask 0x3F.
            Assert.All(all, d => Assert.Equal(2 | 4 << 3, d.Options[10] & 0x3F));   // smallest minutes, largest days (2 digits)

            app.Do("back");
            // Counts are cleared while still on the settings page, so the single OSE expected on
            // each display comes from leaving for pgClock.
            foreach (var d in all) d.ClearCommands();
            Assert.StartsWith("=== pgClock", app.Do("back"));
            Assert.All(all, d => Assert.Equal(1, d.CountOf("OSE")));
        }
    }
}
