/*
 * Runs the TAKT timer page, which drives Timer 2 and the unit count on the master display and
 * pushes each change to the active displays through HAL. The tv query property takes a
 * comma-separated command and either starts a countdown or stores a reload time. On appearing, the
 * page pauses the poll timer, loads settings, offers to switch to TAKT count mode, reads the unit
 * count and then restarts polling. The tap handlers edit the model first and then send it. In
 * time-of-day format, editing the reload time navigates to the settime route with a string laid
 * out the way the tv setter parses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Valmezo.CustomControls;

using Xamarin.Forms.Internals;


using Valmezo.Converters;
using Valmezo.Models;
using Valmezo.Helpers;

namespace D6500.Pages
{
    [QueryProperty(nameof(tv), nameof(tv))]
    public partial class pgTakt
    {
        /// <summary>
        /// Holds the unescaped query value so the getter returns the decoded text rather than the
        /// raw query string.
        /// </summary>
        private string _tv = "";
        public string tv
        {
            get => _tv;
            set
            {
                // Shell delivers query values URL-encoded, so commas must be decoded before
                // splitting. A null value becomes empty, which fails the seven-field check below
                // and changes nothing.
                _tv = Uri.UnescapeDataString(value ?? string.Empty);
                OnPropertyChanged(nameof(tv));

                // TV=R/No.,Day,Hour,Min,Sec,hSec   ->  R=REF     track for time field being changed, time range = No.Day Hour:Min:Sec:hSec (1/100 sec)
                //  e.g. =R,2,0,15,00,00,00 would set TAKT Interval = 15 min to Timer 2.  The resulting time is set already in MasterDisplay.T2ReloadTime

                //e.g. =T,2,0,45,16,30,00 would start TAKT Timer with 45.16:30:00 countdown time to Timer 2

                if (_tv.Split(",").Length < 7) return;

                // "T" starts a countdown, and any other first field, such as "R", is handled as a
                // reload-time update.
                string  dtype = _tv.Split(",")[0];

                // TryParse leaves 0 when a field is not a number, so a bad field counts as zero
                // instead of aborting. Any timer number other than 1 is routed to Timer 2.
                int.TryParse(_tv.Split(",")[1], out int timer);
                int.TryParse(_tv.Split(",")[2], out int days);
                int.TryParse(_tv.Split(",")[3], out int hours);
                int.TryParse(_tv.Split(",")[4], out int minutes);
                int.TryParse(_tv.Split(",")[5], out int seconds);
                int.TryParse(_tv.Split(",")[6], out int hSeconds);

                // The last field is hundredths of a second and is scaled to milliseconds. For
                // example "R,2,0,0,15,0,25" yields 15 minutes and 250 ms.
                TimeSpan newTime = TimeSpan.FromDays(days) +
                             TimeSpan.FromHours(hours) +
                             TimeSpan.FromMinutes(minutes) +
                             TimeSpan.FromSeconds(seconds) +
                             TimeSpan.FromMilliseconds(hSeconds * 10);

                Display MD = HAL.MasterDisplay;

                if (dtype == "T")
                {
                    // The send runs on a background task and any exception is only written to the
                    // console, so a failed send does not surface in the setter.
                    if (timer == 1)
                        Task.Run(async () => { try { await HAL.SetTimer1_ActiveDisplays(newTime); } catch (Exception e) { Console.WriteLine(e); }; });
                    else
                        Task.Run(async () => { try { await HAL.SetTimer2_ActiveDisplays(newTime); } catch (Exception e) { Console.WriteLine(e); }; });
                }
                else
                {
                    if (timer == 1)
                    {
                        // The reload time is stored on the master model, and its text is refreshed
                        // before the send below reads the model.
                        MD.T1ReloadTime = newTime;

                        MD.UpdateT1ReloadTimeText();
                    }
                    else
                    {
                        MD.T2ReloadTime = newTime;

                        MD.UpdateT2ReloadTimeText();
                    }

                    // Chime and reload time go out together after either timer's value has been
                    // updated locally.
                    Task.Run(async () => { try { await HAL.SetChimeAndReloadTime_ActiveDisplays(); } catch (Exception e) { Console.WriteLine(e); }; });
                }

              }
        }

        public pgTakt()
        {
            InitializeComponent();

        }

        /// <summary>
        /// Polling is stopped before the load and restarted afterwards. Because load exceptions are
        /// caught, the poll timer is restarted even when loading fails.
        /// </summary>
        protected override async void OnAppearing()
        {
            
            // Suspend timer loop
            App.Me.TH.StopPollTimer();


            try { await OnAppearingBackgroundLoad(); }
            catch (Exception ex) { Console.WriteLine(ex); }

                
            // Restart the timer loop
            App.Me.TH.StartPollTimer();            


            // Set Bindings
            SetBinding();

        }

        /// <summary>
        /// Loads the master settings, then asks the user before switching modes, and finally
        /// refreshes the unit count and the displayed options.
        /// </summary>
        private async Task OnAppearingBackgroundLoad()
        {

            await HAL.Master_LoadSettings(Display.MessagePriority.Standard);


            Display MD = HAL.MasterDisplay;

           
            // Change to Mode TAKT COUNT if not already so
            if (MD.TimerStatus.Mode != Display.TmrMode.TaktCount)
            {
                // If the user answers No, the current mode is left as it is and only the unit
                // count and options refresh happen.
                if (await Config.DisplayAlertMainPage_Task("Alerts", "Change mode to TAKT Timer?", "Yes", "No"))
                {
                    // The order matters. The time format is set to time of day and the options are
                    // pushed. Then the status is reread, T2 is selected in TaktCount mode and the
                    // result is sent. Finally Timer 2 is read back and made to count down.
                    MD.OptionBits.Timer_TimeFmt = Display.TimeFormat.Time;
                    await HAL.SetOptions_ActiveDisplays(MD.OptionBits.bytevalue);
                    
                    await MD.GetTimerStatus(Display.MessagePriority.Standard);
                    MD.TimerStatus.ViewTmr = Display.TmrView.T2;
                    MD.TimerStatus.Mode = Display.TmrMode.TaktCount;
                    await HAL.SetTimerStatus_ActiveDisplays(Display.TmrView.T2, Display.TmrMode.TaktCount);
                    
                    await HAL.Master_GetTimer2(Display.MessagePriority.FastPing);
                    // TimerList[1] is the entry that the Timer 2 get and set calls work on.
                    // Clearing IsCountUp makes it count down.
                    MD.TimerList[1].RunFlags.IsCountUp = 0;

                    await HAL.SetTimer2_ActiveDisplays();                                        
                }
            }
            
            
                                    
            // Get Unit Count
            await MD.GetUnitCount(Display.MessagePriority.FastPing);
            
            
            // Update UI
            MD.UpdateDisplayedOptions();
        }

        private void SetBinding()
        {
            #region Single Display Mode / Exit
            // The single-display panel is shown only while selected-display mode is on.
            StkSingleIpMode.IsVisible = HAL.IsSelectedDisplayMode;
            #endregion


        }

        /// <summary>
        /// Toggles Timer 2 between running and stopped. Each time it also sets the continue flag
        /// and clears the flash flag, then sends the timer.
        /// </summary>
        private async void btnStartStopT2_Tapped(object sender, EventArgs e)
        {
            Display MD = HAL.MasterDisplay;

            Display.TimerObj tm = MD.TimerList[1];
            tm.RunFlags.IsContinue = 1;
            tm.RunFlags.IsFlash0 = 0;

            if (tm.RunFlags.IsRunning == 1) 
            {
                // Toggle run flag
                tm.RunFlags.IsRunning = 0;

                // Toggle GUI
                MD.IsT2Running = false;
            }
            else
            {
                // Toggle run flag
                tm.RunFlags.IsRunning = 1;

                // Toggle GUI
                MD.IsT2Running = true;
            }

            // After the timer is sent, the status poll is sped up.
            await HAL.SetTimer2_ActiveDisplays();

            // Start GSS Status Poll

            App.Me.TH.SpeedupGSSPoll();
        }

        private async void btnReset_Tapped(object sender, EventArgs e)
        {
            
            // Sends a reset event for T2, then rereads Timer 2 and the unit count so the model
            // shows the result.
            await HAL.SetButtonEvent_ActiveDisplays(Display.TmrView.T2, new Display.TimerEventFlags { EventReset = 1 });

            await HAL.Master_GetTimer2(Display.MessagePriority.Standard);
            await HAL.MasterDisplay.GetUnitCount(Display.MessagePriority.Standard);

        }

        /// <summary>
        /// A negative return from the prompt means the user cancelled.
        /// </summary>
        private async void UnitCount_OnTapped(object sender, EventArgs e)
        {
            // Get new count from user
            // Range:  0-999999
            int newCount = await Config.PromptForNumericOption("Set Count", "Range 0-999999", 0, 999999, HAL.MasterDisplay.UnitCountText);

            // Abort if instructed to do so
            if (newCount < 0) return;

            // The model is updated before the send, so the UI shows the new count even if sending
            // fails.
            HAL.MasterDisplay.UnitCount = newCount;
            await HAL.SetUnitCount_ActiveDisplays(newCount);
        }

        private async void btnCountIncrement_Tapped(object sender, EventArgs e)
        {
            // Determine new value
            int currUnitCount = HAL.MasterDisplay.UnitCount;
            
            // Increments wrap from 999999 back to 0, which keeps the count within the prompt's
            // range.
            currUnitCount++;

            if (currUnitCount > 999999)
                currUnitCount = 0;

            // Update UI
            HAL.MasterDisplay.UnitCount = currUnitCount;

            await HAL.SetUnitCount_ActiveDisplays(currUnitCount);

        }
        private async void btnCountDecrement_Tapped(object sender, EventArgs e)
        {
            // Determine new value
            int currUnitCount = HAL.MasterDisplay.UnitCount;
            
            // Decrements wrap from 0 up to 999999.
            currUnitCount--;

            if (currUnitCount < 000)
                currUnitCount = 999999;

            // Update UI
            HAL.MasterDisplay.UnitCount = currUnitCount;

            await HAL.SetUnitCount_ActiveDisplays(currUnitCount);
        }

        /// <summary>
        /// In interval format the reload time is edited as a single number in the configured unit.
        /// In time-of-day format editing is handed off to the settime page.
        /// </summary>
        private async void T2ReloadTimeText_OnTapped(object sender, EventArgs e)
        {
            Display MD = HAL.MasterDisplay;

            // Update UI

            TimeSpan newTime = MD.T2ReloadTime;


            if (MD.OptionBits.Timer_TimeFmt == Display.TimeFormat.Interval)
            {
                string header = "Set ";

                int numericPart;

                switch (MD.OptionBits.Timer_IntervalUnit)
                {
                    case Display.IntervalUnit.hSec:
                        header += "1/100 Sec";
                        // Hundredths come from milliseconds, so 1.5 s becomes 150.
                        numericPart = (int) (newTime.TotalMilliseconds / 10);
                        break;

                    case Display.IntervalUnit.Sec:
                        header += "Seconds";
                        // The casts truncate, so 90 s shown in minutes prompts with 1, and
                        // accepting that value sets 60 s.
                        numericPart = (int) newTime.TotalSeconds;
                        break;

                    case Display.IntervalUnit.Min:
                        header += "Minutes";
                        numericPart = (int) newTime.TotalMinutes;
                        break;

                    case Display.IntervalUnit.Hour:
                        header += "Hours";
                        numericPart = (int)newTime.TotalHours;
                        break;

                    case Display.IntervalUnit.Day:
                        header += "Days";
                        numericPart = (int)newTime.TotalDays;
                        break;

                    // Any other unit is treated as seconds, both here and in the conversion below.
                    default:
                        header += "Seconds";
                        numericPart = (int)newTime.TotalSeconds;
                        break;
                }

                // Get new count from user
                int newNumericOption = await Config.PromptForNumericOption(header, "Range 0-999999", 0, 999999, numericPart.ToString());

                // Abort if instructed to do so
                if (newNumericOption < 0) return;

                // Converts the entered number back using the same unit that built the prompt.
                switch (MD.OptionBits.Timer_IntervalUnit)
                {
                    case Display.IntervalUnit.hSec:
                        newTime = TimeSpan.FromMilliseconds(newNumericOption * 10);
                        break;

                    case Display.IntervalUnit.Sec:
                        newTime = TimeSpan.FromSeconds(newNumericOption);
                        break;

                    case Display.IntervalUnit.Min:
                        newTime = TimeSpan.FromMinutes(newNumericOption);
                        break;

                    case Display.IntervalUnit.Hour:
                        newTime = TimeSpan.FromHours(newNumericOption);
                        break;

                    case Display.IntervalUnit.Day:
                        newTime = TimeSpan.FromDays(newNumericOption);
                        break;

                    default:
                        newTime = TimeSpan.FromSeconds(newNumericOption);
                        break;
                }



            }

            // Time format is by time of day
            else
            {
                // Builds the same R-command layout for Timer 2 from the current reload time, so 15
                // minutes gives "R,2,0,0,15,0,0".
                List<string> timeParms = new List<string>{
                    "R",
                    "2",
                    $"{newTime.Days}",
                    $"{newTime.Hours}",
                    $"{newTime.Minutes}",
                    $"{newTime.Seconds}",
                    $"{newTime.Milliseconds / 10}"
                };

                string cmd = string.Join(",", timeParms);

                await Shell.Current.GoToAsync($"settime?tv={cmd}");

                // Returns early, so the model update and send below run only in the interval path.
                return;
            }


            // Update the display
            MD.T2ReloadTime = newTime;
            // Interval path: stores the reload time and sends the chime and reload settings on a
            // background task, logging any error.
            Task.Run(async () => { try { await HAL.SetChimeAndReloadTime_ActiveDisplays(); } catch (Exception ex) { Console.WriteLine(ex); }; });


        }


        /// <summary>
        /// Leaves single-display mode, rebuilds the displays list and reruns OnAppearing without
        /// awaiting it, which reloads settings and bindings.
        /// </summary>
        private void BtnCancelSingleDisplaySelected_Click(object sender, EventArgs e)
        {
            HAL.IsSelectedDisplayMode = false;


            // Rebuild displays list
            App.Me.TH.RebuildDisplaysList();

            // Easiest way to reset the display
            OnAppearing();
        }

        
        
        
    }
}
