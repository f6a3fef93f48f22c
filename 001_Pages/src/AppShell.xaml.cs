/*
 * Registers the shell's navigation routes: each name-to-page pair goes into a dictionary, then
 * every pair is passed to the Forms routing table so pages can be reached by name.
 */
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace D6500;

public partial class AppShell : Shell
{
    /// <summary>
    /// Keys must be unique, since Add throws on a duplicate; two names may still point to the same
    /// page type, as the clock and timer settings do.
    /// </summary>
    public Dictionary<string, Type> Routes { get; private set; } = new ();

    public AppShell()
    {
        InitializeComponent();
        RegisterRoutes();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    void Dispose(bool IsOKtoDisposeManagedResources)
    {
    }
    /// <summary>
    /// The finalizer runs the same disposal path; Dispose suppresses it once called directly.
    /// </summary>
    ~AppShell() { Dispose(false); }



    void RegisterRoutes()
    {
        Routes.Add("displayinfo", typeof(Pages.pgDisplayInfo));
        Routes.Add("settings0", typeof(Pages.pgDisplaySettings_L0));
        Routes.Add("settings1", typeof(Pages.pgDisplaySettings_L1));

        Routes.Add("wifi", typeof(Pages.WiFiConfiguration));
        Routes.Add("wifiscan", typeof(Pages.WiFiScan));
        Routes.Add("settime", typeof(Pages.pgSetTime));
        Routes.Add("specifictimersettings", typeof(Pages.TimerSettings));
        Routes.Add("specificclocksettings", typeof(Pages.ClockSettings));
        Routes.Add("chimetimes", typeof(Pages.ChimeSettingNav.ChimeTimes));
        Routes.Add("onzeroevent", typeof(Pages.OnZeroEvent));
        Routes.Add("clocksettings", typeof(Pages.ClockSettings));
        Routes.Add("timersettings", typeof(Pages.TimerSettings));
        Routes.Add("chimesettings", typeof(Pages.ChimeSettingNav.ChimeSettings));
        Routes.Add("buttonsettings", typeof(Pages.InputSettingNav.ButtonSettings));
        Routes.Add("viewsettings", typeof(Pages.DisplaySettingNav.ViewSettings));

        foreach (var (route, type) in Routes)
        {
            Routing.RegisterRoute(route, type);
        }
    }

    async void ContactUs_OnClicked(object sender, EventArgs e)
    {
        // Opens the contact page with the platform's default handler for the link.
        await Launcher.OpenAsync("https://www.clockmaker.example/contact");
    }
}
