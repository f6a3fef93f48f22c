/*
 * Opens every route of the app's shell against one display and asserts each page title appears,
 * with no crash in the session's output. Sub-pages are reached from settings0 and left with "go
 * ..", while the root tabs are visited in turn and the offer to change a display's mode is
 * declined where it comes up. A second test loads XAML into a class with no members to show that a
 * handler the XAML names but the class lacks fails the load.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xunit;

namespace D6500.Tests
{
    // Every page of AppShell opens through the stand-ins with the app's own resources; addresses 127.0.73.x
    public class PagesTests
    {
        [Fact]
        public void EveryShellContentAndRegisteredRoute_Opens()
        {
            using var displays = new Displays();
            displays.Start("127.0.73.2", wifi: new[] { "Office" });
            using var app = new AppSession("127.0.73.1");
            app.Do("wait 1");
            app.Do("select lstVw_DisplayList_ItemSelected 127.0.73.2");
            // Sub-page routes are relative, so settings0 is opened first and each route is tried
            // from it.
            Assert.Contains("=== pgDisplaySettings_L0 \"Display Settings\" //displays/settings0 ===", app.Do("tap SETTINGS"));

            foreach (var (route, page) in new[] {
                ("displayinfo", "pgDisplayInfo"), ("settings1", "pgDisplaySettings_L1"), ("wifi", "WiFiConfiguration"),
                ("wifiscan", "WiFiScan"), ("settime", "pgSetTime"), ("specifictimersettings", "TimerSettings"),
                ("specificclocksettings", "ClockSettings"), ("chimetimes", "ChimeTimes"), ("onzeroevent", "OnZeroEvent"),
                ("clocksettings", "ClockSettings"), ("timersettings", "TimerSettings"), ("chimesettings", "ChimeSettings"),
                ("buttonsettings", "ButtonSettings"), ("viewsettings", "ViewSettings") })
            {
                Assert.Contains($"=== {page} ", app.Do("go " + route));
                // Going up one level must land back on settings0 so the next route starts from the
                // same page.
                Assert.Contains("=== pgDisplaySettings_L0 ", app.Do("go .."));
            }

            // The ask flag marks tabs where opening the page asks whether to switch the display's
            // mode.
            foreach (var (route, page, ask) in new[] {
                ("//clock", "pgClock", false), ("//timer", "pgTimer", true), ("//takt", "pgTakt", true), ("//day", "pgDay", true),
                ("//displays", "pgDisplayList", false), ("//appsettings", "AppSettings", false), ("//about", "About", false) })
            {
                string shown = app.Do("go " + route);
                if (ask) shown = app.Do("No");   // the offer to change the display's mode
                Assert.Contains($"=== {page} ", shown);
            }
            // The whole output is searched, so a crash on any page fails the test even when the
            // page title was still printed.
            Assert.DoesNotContain("CRASH", app.Output);
        }

        /// <summary>
        /// The class has no members, so a handler named in the XAML loaded for it cannot be bound.
        /// </summary>
        class MisnamedHandlerPage : ContentPage { }

        [Fact]
        public void AHandlerNameThatIsMissing_FailsTheLoad()
        {
            // The load must throw XamlParseException, and its message must name the missing
            // handler.
            var ex = Assert.Throws<XamlParseException>(() => new MisnamedHandlerPage().LoadFromXaml(typeof(MisnamedHandlerPage)));
            Assert.Contains("Missing_Clicked", ex.Message);
        }
    }
}
