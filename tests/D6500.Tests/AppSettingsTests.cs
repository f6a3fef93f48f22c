/*
 * Checks that the polling rate and theme chosen in App settings survive a restart, and that About
 * shows the app's name, version and build and opens the contact page. The first test runs two
 * AppSession instances on one AppData folder, so the second start reads what the first one left
 * there.
 */
using System.Linq;
using Xunit;

namespace D6500.Tests
{
    // App settings, and About with Contact Us; addresses 127.0.71.x and 127.0.72.x
    public class AppSettingsTests
    {
        [Fact]
        public void AppSettings_PollingRateAndTheme_AreSavedAndUsedOnTheNextStart()
        {
            using var displays = new Displays();
            var disp = displays.Start("127.0.71.2");
            string appData;
            // The first session ends when this block closes: Dispose closes its input and waits up
            // to 10 s for it to exit before the second one starts.
            using (var app = new AppSession("127.0.71.1"))
            {
                app.Do("go //clock");
                app.Do("go //appsettings");
                Assert.Matches("Label \"Polling Rate \\(seconds\\)\"\n *Label \"1\"", app.Do("slide #2 0"));   // below the least rate: 1
                Assert.Matches("Label \"Polling Rate \\(seconds\\)\"\n *Label \"10\"", app.Do("slide #2 10"));
                Assert.Contains("Picker PickerAppMode \"Dark\"", app.Do("pick PickerAppMode Dark"));
                app.Do("go //clock");
                appData = app.AppData;
            }

            using var again = new AppSession("127.0.71.1", appData);
            // Clearing first means only the second run's polls are counted. Over 12 s, a 10 s rate
            // gives one or two GSS; a 2 s rate would give about six.
            disp.ClearCommands();
            again.Do("wait 12");
            Assert.InRange(disp.Commands.Count(c => c.Command == "GSS"), 1, 2);   // every 10 s, not every 2
            string settings = again.Do("go //appsettings");
            Assert.Contains("Slider 10 (0..10)", settings);
            Assert.Contains("Picker PickerAppMode \"Dark\"", settings);
        }

        [Fact]
        public void About_ShowsNameVersionBuild_ContactUsOpensTheContactPage()
        {
            using var app = new AppSession("127.0.72.1");
            Assert.Contains("ALERT Warning: No active displays found.", app.Do("go //about"));   // leaving an empty Displays tab
            string about = app.Do("OK");
            Assert.Contains("Label lblAppName \"D6500\"", about);
            Assert.Contains("Label lblVersion \"Version 1.0\"", about);
            Assert.Contains("Label lblBuild \"Build 1\"", about);
            Assert.Contains("MenuItem \"Contact Us\"", app.Do("tap Menu"));
            Assert.Contains("OPEN https://www.clockmaker.example/contact", app.Do("tap Contact Us"));
        }
    }
}
