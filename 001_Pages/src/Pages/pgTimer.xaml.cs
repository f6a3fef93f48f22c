/*
 * Shows and edits the two timers on the master display (TimerList[0] and TimerList[1]) and sends
 * each change to the active displays through HAL. Tap handlers change direction, start or stop,
 * reset, or set a timer's time or reload time. In Interval format a time is entered as one number
 * in the configured unit. Otherwise the handler navigates to the "settime" route with a
 * seven-field comma-separated string. The tv query property accepts that same string and applies
 * it, either sending the time to a timer or storing the reload time and sending the chime/reload
 * settings. OnAppearing stops the status poll while settings load and restarts it afterwards.
 */
using Valmezo.Helpers;
using Valmezo.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace D6500.Pages;

[QueryProperty(nameof(tv), nameof(tv))]
public partial class pgTimer : ContentPage
{
    /// <summary>
    /// Holds the unescaped query value; it starts empty and is replaced on each assignment, even
    /// when the value is later rejected.
    /// </summary>
    string _tv = "";
    /// <summary>
    /// Expects "type,timer,days,hours,mins,secs,hsecs". For example "T,1,0,1,2,3,45" gives timer 1
    /// a time of 1 h 2 min 3.45 s. Fields after the seventh are ignored.
    /// </summary>
    public string tv
    {
        get => this._tv;
        set
        {
            // Query values arrive URL-encoded, so they are unescaped before splitting. A null
            // value becomes empty, which splits into one field and is dropped by the length check
            // below.
            this._tv = Uri.UnescapeDataString(value ?? string.Empty);
            OnPropertyChanged(nameof(tv));
            string[] timeParms = _tv.Split(',');
            // With fewer than seven fields nothing is applied, although the property-changed
            // notification has already been raised.
            if (timeParms.Length < 7)
                return;
            string dtype = timeParms[0];
            // Parse failures are discarded and leave the field at 0, so a malformed number counts
            // as zero instead of stopping the update. Any timer number other than 1, including 0,
            // selects timer 2.
            _ = int.TryParse(timeParms[1], out int tnum);
            _ = int.TryParse(timeParms[2], out int days);
            _ = int.TryParse(timeParms[3], out int hours);
            _ = int.TryParse(timeParms[4], out int mins);
            _ = int.TryParse(timeParms[5], out int secs);
            // Hundredths are multiplied by 10 into milliseconds. For example days 0, hours 1, mins
            // 2, secs 3, hsecs 45 give 01:02:03.450.
            _ = int.TryParse(timeParms[6], out int hsecs);

            // Time/ReloadTime
            TimeSpan ts = TimeSpan.FromDays(days) + TimeSpan.FromHours(hours) + TimeSpan.FromMinutes(mins) + TimeSpan.FromSeconds(secs) + TimeSpan.FromMilliseconds(hsecs * 10);
            var Disp = HAL.MasterDisplay;
            // Only "T" sets the running time. Any other type, such as the "R" the reload handlers
            // send, is treated as a reload time.
            if (dtype == "T")
            {
                // The send runs on a background task so the setter returns at once. Failures are
                // only written to the console.
                if (tnum == 1)
                    Task.Run(async () =>
                    {
                        try
                        {
                            await HAL.SetTimer1_ActiveDisplays(ts);
                        }
                        catch (Exception ex) { Console.WriteLine(ex); }
                    });
                else
                    Task.Run(async () =>
                    {
                        try
                        {
                            await HAL.SetTimer2_ActiveDisplays(ts);
                        }
                        catch (Exception ex) { Console.WriteLine(ex); }
                    });
            }
            else
            {
                if (tnum == 1)
                {
                    // The send below takes no time argument, so the new reload time and its label
                    // are set on the master display before it starts.
                    Disp.T1ReloadTime = ts;
                    Disp.UpdateT1ReloadTimeText();
                }
                else
                {
                    Disp.T2ReloadTime = ts;
                    Disp.UpdateT2ReloadTimeText();
                }

                Task.Run(async () =>
                {
                    try
                    {
                        await HAL.SetChimeAndReloadTime_ActiveDisplays();
                    }
                    catch (Exception ex) { Console.WriteLine(ex); }
                });
            }
        }
    }


    /// <summary>
    /// Only loads the XAML layout; all data loading happens in OnAppearing.
    /// </summary>
    public pgTimer()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The steps run in order: stop the poll, load, restart the poll, then set visibility. Because
    /// this is async void, callers cannot await it.
    /// </summary>
    protected override async void OnAppearing()
    {
        // We need to stop the 250ms status poll as it interferes with the temp settings
        // editing while we are in the timer page - it causes it to loose edits.
        App.Me.TH.StopPollTimer();

        // Catching here ensures StartPollTimer still runs when loading fails, so a failed load
        // never leaves the poll stopped.
        try { await OnAppearingBackgroundLoad(); }
        catch (Exception ex) { Console.WriteLine(ex); }

        // restart poll as we are done 
        App.Me.TH.StartPollTimer();

        // Runs after loading so that it reads the HAL selected-display flag as it is after the
        // reload.
        SetBinding();
    }
    /// <summary>
    /// Loads master settings at Standard priority and offers to switch the product into timer mode.
    /// It then clears old timer values and fetches the timer currently being viewed at FastPing
    /// priority.
    /// </summary>
    private async Task OnAppearingBackgroundLoad()
    {
        var MD = HAL.MasterDisplay;
        await HAL.Master_LoadSettings(Display.MessagePriority.Standard);
        if (HAL.DetermineProductMode() != Valmezo.Enumeration.Enumerations.ProductMode.timer)
        {
            // Answering No leaves the mode unchanged, and the rest of the load still runs.
            if (await Valmezo.Helpers.Config.DisplayAlertMainPage_Task("Alerts", "Change mode to Timer?", "Yes", "No"))
            {
                // Keeps the current timer view but sets the mode to Timer. It then forces the Time
                // format and sends the whole option byte to the active displays.
                await HAL.SetTimerStatus_ActiveDisplays(MD.TimerStatus.ViewTmr, Display.TmrMode.Timer);
                MD.OptionBits.Timer_TimeFmt = Display.TimeFormat.Time;
                await HAL.SetOptions_ActiveDisplays(MD.OptionBits.bytevalue);
            }
        }

        // Just incase we see the previous counter values,
        // like a reload time, blank this out until the new ones arrive
        HAL.ClearTimers();

        // sets master display with timer info, update labels etc
        if (MD.TimerStatus.ViewTmr == Display.TmrView.T1)
            await HAL.Master_GetTimer1(Display.MessagePriority.FastPing);
        else
            await HAL.Master_GetTimer2(Display.MessagePriority.FastPing);

        // Refreshes the option-dependent display only after the timer fetch above has updated the
        // master display.
        MD.UpdateDisplayedOptions();
    }
    private void SetBinding()
    {
        // The single-display controls are shown only while HAL is in selected-display mode.
        StkSingleIpMode.IsVisible = HAL.IsSelectedDisplayMode;
    }

    /// <summary>
    /// Flips the count-up flag: when IsT1CountUp is true the flag becomes 0, otherwise 1. The arrow
    /// is updated before the send, and the send passes no time, only the changed run flags.
    /// </summary>
    private async void btnT1Direction_Tapped(object sender, EventArgs e)
    {
        var MD = HAL.MasterDisplay;

        // toggle CountUp/Down
        MD.TimerList[0].RunFlags.IsCountUp = MD.IsT1CountUp ? 0 : 1;
        MD.UpdateT1ArrowDirection();
        await HAL.SetTimer1_ActiveDisplays();
    }

    /// <summary>
    /// Same toggle as timer 1, applied to TimerList[1] and its arrow.
    /// </summary>
    private async void btnT2Direction_Tapped(object sender, EventArgs e)
    {
        var MD = HAL.MasterDisplay;

        // toggle CountUp/Down
        MD.TimerList[1].RunFlags.IsCountUp = MD.IsT2CountUp ? 0 : 1;
        MD.UpdateT2ArrowDirection();
        await HAL.SetTimer2_ActiveDisplays();
    }

    /// <summary>
    /// Every tap sets IsContinue to 1 and clears IsFlash0, then flips IsRunning. It also mirrors
    /// the new state into IsT1Running so the page reflects it before the displays report back.
    /// </summary>
    private async void btnT1StartStop_Tapped(object sender, EventArgs e)
    {
        var MD = HAL.MasterDisplay;
        var T1 = HAL.MasterDisplay.TimerList[0];

        // register a start/stop action
        T1.RunFlags.IsContinue = 1;
        T1.RunFlags.IsFlash0 = 0;

        // Only the value 1 counts as running; any other value is treated as stopped and becomes
        // running.
        if (T1.RunFlags.IsRunning == 1)
        {
            T1.RunFlags.IsRunning = 0;     // stopping
            MD.IsT1Running = false;
        }
        else
        {
            T1.RunFlags.IsRunning = 1;     // starting
            MD.IsT1Running = true;
        }

        // Timer event causes a status update
        await HAL.SetTimer1_ActiveDisplays();
    }
    /// <summary>
    /// A count-up timer resets to zero and a count-down timer resets to its reload time. For
    /// example, with a reload time of 00:05:00 and count-down set, the reset sends 5 minutes.
    /// </summary>
    private async void btnT1Reset_Tapped(object sender, EventArgs e)
    {
        var T1 = HAL.MasterDisplay.TimerList[0];

        // Any IsCountUp value other than 1 is treated as count-down.
        TimeSpan timer = T1.RunFlags.IsCountUp == 1 ? TimeSpan.Zero : T1.ReloadTime;

        // keep these new values in us during the emulator
        // until we see it reflected back
        T1.RunFlags.IsFlash0 = 0;
        T1.RunFlags.IsDirReversed = 0;
        await HAL.SetTimer1_ActiveDisplays(timer);
    }
    /// <summary>
    /// Same start/stop logic as timer 1, using TimerList[1] and IsT2Running.
    /// </summary>
    private async void btnT2StartStop_Tapped(object sender, EventArgs e)
    {
        var MD = HAL.MasterDisplay;
        var T2 = HAL.MasterDisplay.TimerList[1];

        // register a start/stop action
        T2.RunFlags.IsContinue = 1;
        T2.RunFlags.IsFlash0 = 0;

        if (T2.RunFlags.IsRunning == 1)
        {
            T2.RunFlags.IsRunning = 0;     // stopping
            MD.IsT2Running = false;
        }
        else
        {
            T2.RunFlags.IsRunning = 1;     // starting
            MD.IsT2Running = true;
        }

        // Timer event causes a status update
        await HAL.SetTimer2_ActiveDisplays();
    }

    /// <summary>
    /// Same reset rule as timer 1, using TimerList[1] and its reload time.
    /// </summary>
    private async void btnT2Reset_Tapped(object sender, EventArgs e)
    {
        var T2 = HAL.MasterDisplay.TimerList[1];

        TimeSpan timer = T2.RunFlags.IsCountUp == 1 ? TimeSpan.Zero : T2.ReloadTime;

        // keep these new values in us during the emulator
        // until we see it reflected back
        T2.RunFlags.IsFlash0 = 0;
        T2.RunFlags.IsDirReversed = 0;
        await HAL.SetTimer2_ActiveDisplays(timer);
    }
    /// <summary>
    /// Leaves selected-display mode, rebuilds the display list and reruns the whole appearing
    /// sequence. That stops and restarts the poll again, and the call is not awaited.
    /// </summary>
    private void BtnCancelSingleDisplaySelected_Click(object sender, EventArgs e)
    {
        HAL.IsSelectedDisplayMode = false;
        App.Me.TH.RebuildDisplaysList();
        OnAppearing(); ;

    }

    /// <summary>
    /// Switches the displays to view timer 1 in Timer mode, then speeds up the status poll.
    /// </summary>
    private async void ViewTimer1_OnClicked(object sender, EventArgs e)
    {
        await HAL.SetTimerStatus_ActiveDisplays(Display.TmrView.T1, Display.TmrMode.Timer);

        // speed up poll
        App.Me.TH.SpeedupGSSPoll();
    }
    /// <summary>
    /// Same as the timer 1 view handler, but selects timer 2.
    /// </summary>
    private async void ViewTimer2_OnClicked(object sender, EventArgs e)
    {
        await HAL.SetTimerStatus_ActiveDisplays(Display.TmrView.T2, Display.TmrMode.Timer);

        // speed up poll
        App.Me.TH.SpeedupGSSPoll();
    }

    /// <summary>
    /// Edits the reload time of timer 1. In Interval format it prompts for one number in the
    /// configured unit; in any other format it navigates to the settime page with the current
    /// value.
    /// </summary>
    private async void T1ReloadTime_Tapped(object sender, EventArgs e)
    {
        var MD = HAL.MasterDisplay;
        TimeSpan ts = MD.T1ReloadTime;

        // Range 0-59hr 59m 59.99
        // This is stored in seconds/millieseconds
        int sbtime;
        if (MD.OptionBits.Timer_TimeFmt == Display.TimeFormat.Interval)
        {
            string title = "Set ";
            // The current value is converted into the unit and truncated. For example 90.5 seconds
            // in the Min unit is shown as 1, and 1.234 seconds in hSec as 123.
            switch (MD.OptionBits.Timer_IntervalUnit)
            {
                case Display.IntervalUnit.hSec:
                    title += "1/100 Sec";
                    sbtime = (int)(ts.TotalMilliseconds / 10);
                    break;
                case Display.IntervalUnit.Sec:
                    title += "Seconds";
                    sbtime = (int)ts.TotalSeconds;
                    break;
                case Display.IntervalUnit.Min:
                    title += "Minutes";
                    sbtime = (int)ts.TotalMinutes;
                    break;
                case Display.IntervalUnit.Hour:
                    title += "Hours";
                    sbtime = (int)ts.TotalHours;
                    break;
                case Display.IntervalUnit.Day:
                    title += "Days";
                    sbtime = (int)ts.TotalDays;
                    break;
                default:
                    title += "Seconds";
                    sbtime = (int)ts.TotalSeconds;
                    break;
            }
            // The prompt limits input to 0 to 999999. A negative result ends the handler without
            // changing anything.
            int value = await Valmezo.Helpers.Config.PromptForNumericOption(title, "Range 0-999999", 0, 999999, sbtime.ToString());
            if (value < 0)
                return;

            // Sec and any unlisted unit share the default branch, so seconds are used in both, as
            // in the switch above.
            switch (MD.OptionBits.Timer_IntervalUnit)
            {
                case Display.IntervalUnit.hSec:
                    // Hundredths go to milliseconds, so 150 becomes 1500 ms, which is 1.5 s.
                    ts = TimeSpan.FromMilliseconds(value * 10);
                    break;
                case Display.IntervalUnit.Sec:
                default:
                    ts = TimeSpan.FromSeconds(value);
                    break;
                case Display.IntervalUnit.Min:
                    ts = TimeSpan.FromMinutes(value);
                    break;
                case Display.IntervalUnit.Hour:
                    ts = TimeSpan.FromHours(value);
                    break;
                case Display.IntervalUnit.Day:
                    ts = TimeSpan.FromDays(value);
                    break;
            }
            // The reload time is stored on the master display first, because the background send
            // takes no time argument.
            MD.T1ReloadTime = ts;
            Task.Run(async () =>
            {
                try
                {
                    await HAL.SetChimeAndReloadTime_ActiveDisplays();
                }
                catch (Exception ex) { Console.WriteLine(ex); }
            });
        }
        else
        {
            // Builds the seven fields the tv setter parses. Days holds whole days, so longer spans
            // are not lost. For example 1 d 2 h 3 min 4.567 s gives "R,1,1,2,3,4,56"; the
            // hundredths are truncated.
            List<string> timeParms = new()
            {
                "R",   // type
                "1",   // T1
                $"{ts.Days}",  //Days
                $"{ts.Hours}", // Hours
                $"{ts.Minutes}", // Mins
                $"{ts.Seconds}", // Seconds
                $"{ts.Milliseconds / 10}"  // HSec
           };

            string cmd = string.Join(",", timeParms);

            await Shell.Current.GoToAsync($"settime?tv={cmd}");
        }
    }
    /// <summary>
    /// Same flow as the timer 1 reload handler, but it reads and writes T2ReloadTime and sends "2"
    /// as the timer number.
    /// </summary>
    private async void T2ReloadTime_Tapped(object sender, EventArgs e)
    {
        var MD = HAL.MasterDisplay;
        TimeSpan ts = MD.T2ReloadTime;

        // Range 0-59hr 59m 59.99

        // This is stored in seconds/millieseconds
        int sbtime;
        // Only the Interval format uses the single-number prompt; every other format goes to the
        // settime page.
        if (MD.OptionBits.Timer_TimeFmt == Display.TimeFormat.Interval)
        {
            string title = "Set ";
            switch (MD.OptionBits.Timer_IntervalUnit)
            {
                case Display.IntervalUnit.hSec:
                    title += "1/100 Sec";
                    sbtime = (int)(ts.TotalMilliseconds / 10);
                    break;
                case Display.IntervalUnit.Sec:
                    title += "Seconds";
                    sbtime = (int)ts.TotalSeconds;
                    break;
                case Display.IntervalUnit.Min:
                    title += "Minutes";
                    sbtime = (int)ts.TotalMinutes;
                    break;
                case Display.IntervalUnit.Hour:
                    title += "Hours";
                    sbtime = (int)ts.TotalHours;
                    break;
                case Display.IntervalUnit.Day:
                    title += "Days";
                    sbtime = (int)ts.TotalDays;
                    break;
                default:
                    title += "Seconds";
                    sbtime = (int)ts.TotalSeconds;
                    break;
            }
            int value = await Valmezo.Helpers.Config.PromptForNumericOption(title, "Range 0-999999", 0, 999999, sbtime.ToString());
            if (value < 0)
                return;

            switch (MD.OptionBits.Timer_IntervalUnit)
            {
                case Display.IntervalUnit.hSec:
                    ts = TimeSpan.FromMilliseconds(value * 10);
                    break;
                case Display.IntervalUnit.Sec:
                default:
                    ts = TimeSpan.FromSeconds(value);
                    break;
                case Display.IntervalUnit.Min:
                    ts = TimeSpan.FromMinutes(value);
                    break;
                case Display.IntervalUnit.Hour:
                    ts = TimeSpan.FromHours(value);
                    break;
                case Display.IntervalUnit.Day:
                    ts = TimeSpan.FromDays(value);
                    break;
            }
            // Stored before the background send for the same reason as for timer 1.
            MD.T2ReloadTime = ts;
            Task.Run(async () =>
            {
                try
                {
                    await HAL.SetChimeAndReloadTime_ActiveDisplays();
                }
                catch (Exception ex) { Console.WriteLine(ex); }
            });
        }
        else
        {
            List<string> timeParms = new()
            {
                "R",   // type
                "2",   // T2
                $"{ts.Days}",  //Days
                $"{ts.Hours}", // Hours
                $"{ts.Minutes}", // Mins
                $"{ts.Seconds}", // Seconds
                $"{ts.Milliseconds / 10}"  // HSec
            };

            string cmd = string.Join(",", timeParms);

            await Shell.Current.GoToAsync($"settime?tv={cmd}");
        }
    }
    /// <summary>
    /// Edits the running time of timer 1. The start value comes from HAL.T1Emulated.Time, not from
    /// the timer list. A confirmed value is sent straight to the timer rather than stored.
    /// </summary>
    private async void T1Time_Tapped(object sender, EventArgs e)
    {
        var MD = HAL.MasterDisplay;
        TimeSpan ts = HAL.T1Emulated.Time;

        // Range 0-59hr 59m 59.99

        // This is stored in seconds/millieseconds

        int dtime;
        // The unit conversion and prompt work as in the reload handlers, including truncating the
        // displayed value.
        if (MD.OptionBits.Timer_TimeFmt == Display.TimeFormat.Interval)
        {
            string title = "Set ";
            switch (MD.OptionBits.Timer_IntervalUnit)
            {
                case Display.IntervalUnit.hSec:
                    title += "1/100 Sec";
                    dtime = (int)(ts.TotalMilliseconds / 10);
                    break;
                case Display.IntervalUnit.Sec:
                    title += "Seconds";
                    dtime = (int)ts.TotalSeconds;
                    break;
                case Display.IntervalUnit.Min:
                    title += "Minutes";
                    dtime = (int)ts.TotalMinutes;
                    break;
                case Display.IntervalUnit.Hour:
                    title += "Hours";
                    dtime = (int)ts.TotalHours;
                    break;
                case Display.IntervalUnit.Day:
                    title += "Days";
                    dtime = (int)ts.TotalDays;
                    break;
                default:
                    title += "Seconds";
                    dtime = (int)ts.TotalSeconds;
                    break;
            }
            int value = await Valmezo.Helpers.Config.PromptForNumericOption(title, "Range 0-999999", 0, 999999, dtime.ToString());
            if (value < 0)
                return;

            switch (MD.OptionBits.Timer_IntervalUnit)
            {
                case Display.IntervalUnit.hSec:
                    ts = TimeSpan.FromMilliseconds(value * 10);
                    break;
                case Display.IntervalUnit.Sec:
                default:
                    ts = TimeSpan.FromSeconds(value);
                    break;
                case Display.IntervalUnit.Min:
                    ts = TimeSpan.FromMinutes(value);
                    break;
                case Display.IntervalUnit.Hour:
                    ts = TimeSpan.FromHours(value);
                    break;
                case Display.IntervalUnit.Day:
                    ts = TimeSpan.FromDays(value);
                    break;
            }
            // The new time is passed as an argument here, so nothing is stored on the master
            // display before the send.
            Task.Run(async () =>
            {
                try
                {
                    await HAL.SetTimer1_ActiveDisplays(ts);
                }
                catch (Exception ex) { Console.WriteLine(ex); }
            });
        }
        else
        {
            // Type "T" makes the tv setter send the time to the timer instead of treating it as a
            // reload time.
            List<string> timeParms = new List<string>();
            timeParms.Add("T");   // type
            timeParms.Add("1");   // T1
            timeParms.Add($"{ts.Days}");  //Days
            timeParms.Add($"{ts.Hours}"); // Hours
            timeParms.Add($"{ts.Minutes}"); // Mins
            timeParms.Add($"{ts.Seconds}"); // Seconds
            timeParms.Add($"{ts.Milliseconds / 10}");  // HSec

            string cmd = string.Join(",", timeParms);

            await Shell.Current.GoToAsync($"settime?tv={cmd}");
        }
    }

    /// <summary>
    /// Same as the timer 1 time handler, but it starts from HAL.T2Emulated.Time and sends to timer
    /// 2.
    /// </summary>
    private async void T2Time_Tapped(object sender, EventArgs e)
    {
        var MD = HAL.MasterDisplay;
        TimeSpan ts = HAL.T2Emulated.Time;

        // Range 0-59hr 59m 59.99

        // This is stored in seconds/millieseconds
        int dtime;
        if (MD.OptionBits.Timer_TimeFmt == Display.TimeFormat.Interval)
        {
            string title = "Set ";
            switch (MD.OptionBits.Timer_IntervalUnit)
            {
                case Display.IntervalUnit.hSec:
                    title += "1/100 Sec";
                    dtime = (int)(ts.TotalMilliseconds / 10);
                    break;
                case Display.IntervalUnit.Sec:
                    title += "Seconds";
                    dtime = (int)ts.TotalSeconds;
                    break;
                case Display.IntervalUnit.Min:
                    title += "Minutes";
                    dtime = (int)ts.TotalMinutes;
                    break;
                case Display.IntervalUnit.Hour:
                    title += "Hours";
                    dtime = (int)ts.TotalHours;
                    break;
                case Display.IntervalUnit.Day:
                    title += "Days";
                    dtime = (int)ts.TotalDays;
                    break;
                default:
                    title += "Seconds";
                    dtime = (int)ts.TotalSeconds;
                    break;
            }
            int value = await Valmezo.Helpers.Config.PromptForNumericOption(title, "Range 0-999999", 0, 999999, dtime.ToString());
            if (value < 0)
                return;

            switch (MD.OptionBits.Timer_IntervalUnit)
            {
                case Display.IntervalUnit.hSec:
                    ts = TimeSpan.FromMilliseconds(value * 10);
                    break;
                case Display.IntervalUnit.Sec:
                default:
                    ts = TimeSpan.FromSeconds(value);
                    break;
                case Display.IntervalUnit.Min:
                    ts = TimeSpan.FromMinutes(value);
                    break;
                case Display.IntervalUnit.Hour:
                    ts = TimeSpan.FromHours(value);
                    break;
                case Display.IntervalUnit.Day:
                    ts = TimeSpan.FromDays(value);
                    break;
            }

            Task.Run(async () =>
            {
                try
                {
                    await HAL.SetTimer2_ActiveDisplays(ts);
                }
                catch (Exception ex) { Console.WriteLine(ex); }
            });
        }
        else
        {
            // Type "T" with timer "2" makes the tv setter call SetTimer2_ActiveDisplays with the
            // parsed time.
            List<string> timeParms = new List<string>();
            timeParms.Add("T");   // type
            timeParms.Add("2");   // T2
            timeParms.Add($"{ts.Days}");  //Days
            timeParms.Add($"{ts.Hours}"); // Hours
            timeParms.Add($"{ts.Minutes}"); // Mins
            timeParms.Add($"{ts.Seconds}"); // Seconds
            timeParms.Add($"{ts.Milliseconds / 10}");  // HSec

            string cmd = string.Join(",", timeParms);

            await Shell.Current.GoToAsync($"settime?tv={cmd}");
        }
    }
    /// <summary>
    /// The settings page receives its inputs through static properties of pgDisplayList, so all
    /// three are set before navigating.
    /// </summary>
    private async void TimeOptions_Tapped(object sender, EventArgs e)
    {
        pgDisplayList.DisplayList = HAL.ActiveDisplays;
        pgDisplayList.TargetDisplay = HAL.MasterDisplay;
        pgDisplayList.MultipleDisplaySetOptionsMode = HAL.IsSelectedDisplayMode;

        await Shell.Current.GoToAsync("specifictimersettings");
    }
}
