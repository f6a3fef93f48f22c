/*
 * Sets the displays up as a day counter and lets the user set, reverse and reset the day count on
 * timer 1. On appearing, settings are reloaded between StopPollTimer and StartPollTimer, and the
 * user is offered a switch to Day Counter mode. A day count is sent as a TimeSpan offset by the
 * current time of day, after the timer 1 run flags are set locally.
 */
using System;
using System.Threading.Tasks;
using Valmezo;
using Valmezo.Enumeration;
using Valmezo.Helpers;
using Valmezo.Models;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Display = Valmezo.Models.Display;

namespace D6500.Pages
{
    public partial class pgDay : ContentPage
    {
        public pgDay ()
        {
            this.InitializeComponent ();
        }

        protected override async void OnAppearing ()
        {
            App.Me.TH.StopPollTimer();
            // Exceptions are only written to the console, so StartPollTimer and SetBinding still
            // run after a failed load.
            try { await OnAppearingBackgroundLoad(); }
            catch (Exception ex) { Console.WriteLine(ex); }
            App.Me.TH.StartPollTimer();

            SetBinding ();
        }

        async Task OnAppearingBackgroundLoad()
        {
            Display MD = HAL.MasterDisplay;
            await HAL.Master_LoadSettings(Display.MessagePriority.Standard);
            if (HAL.DetermineProductMode () != Enumerations.ProductMode.day)
            {
                if (await Config.DisplayAlertMainPage_Task ("Alerts", "Change mode to Day Counter?", "Yes", "No")) {
                    await HAL.SetTimerStatus_ActiveDisplays (Display.TmrView.T1, Display.TmrMode.Timer);
                    MD.OptionBits.Timer_TimeFmt = Display.TimeFormat.Interval;
                    MD.OptionBits.Timer_IntervalUnit = Display.IntervalUnit.Day;
                    await HAL.SetOptions_ActiveDisplays (MD.OptionBits.bytevalue);
                    // The day count starts only if timer 1 is not already running, so a running
                    // count is not overwritten.
                    if (MD.TimerList [0].RunFlags.IsRunning == 0)
                        await StartDayCount ();        
                }              
            }
            // Timer 1 is read back after any mode change so the displayed options match the master
            // display.
            await HAL.Master_GetTimer1(Display.MessagePriority.Standard);
            MD.UpdateDisplayedOptions ();
        }

        void SetBinding()
        {
            StkSingleIpMode.IsVisible = HAL.IsSelectedDisplayMode; 
        }

        async void btnT1Direction_Tapped(object sender, EventArgs e)
        {
            var dayCountText = HAL.MasterDisplay.DailyCounterTimeText;
            // The parse result is ignored, so non-empty text that is not a number sends 0 days.
            Double.TryParse (dayCountText, out Double dDays);
            // The direction flag is flipped before the count is resent, so
            // SetDayCount_ActiveDisplays computes the time with the new direction.
            HAL.MasterDisplay.TimerList[0].RunFlags.IsCountUp = !HAL.MasterDisplay.IsT1CountUp ? 1 : 0;
            HAL.MasterDisplay.UpdateT1ArrowDirection();

            if (String.IsNullOrEmpty (dayCountText))
                Config.DisplayAlertMainPage ("Days Count", "Please set day count to apply new direction");
            else
                await SetDayCount_ActiveDisplays (dDays);
        }

        async Task StartDayCount()
        {
            Display MD = HAL.MasterDisplay;
            var t1 = MD.TimerList [0];
			t1.RunFlags.IsContinue = 1;
			t1.RunFlags.IsFlash0 = 0;
			t1.RunFlags.IsRunning = 1;
			MD.IsT1Running = true;

            Int32.TryParse (HAL.MasterDisplay.DailyCounterTimeText, out Int32 dDays);
            await SetDayCount_ActiveDisplays (dDays);
        }

        async void btnReset_Tapped(object sender, EventArgs e)
        {
			await HAL.SetButtonEvent_ActiveDisplays (Display.TmrView.T1, new Display.TimerEventFlags () { EventReset = 1, EventStart = 1 });
            await HAL.Master_GetTimer1(Display.MessagePriority.Standard);
        }


        async void DailyCounterTapped (object sender, EventArgs e)
        {
            Int32.TryParse (HAL.MasterDisplay.DailyCounterTimeText, out Int32 days);
            var daycount = await Config.PromptForNumericOption ("Set Day Count", "0-9999", 0, 9999, days.ToString ());
            // Only non-negative results from the prompt are applied.
            if (daycount >= 0)
                await SetDayCount_ActiveDisplays (daycount);		
        }

        async Task SetDayCount_ActiveDisplays(Double NewDayCount)
        {
            var t1 = HAL.MasterDisplay.TimerList [0];
            // Counting up adds the time of day, counting down subtracts it: 3 days at 14:00 gives
            // 3.14:00 up, or 2.10:00 down.
            var dt = t1.RunFlags.IsCountUp == 1 ? TimeSpan.FromDays (NewDayCount) + DateTime.Now.TimeOfDay : TimeSpan.FromDays (NewDayCount) - DateTime.Now.TimeOfDay;

			t1.RunFlags.IsRunning = 1;
			// The reversed-direction flag is cleared on every send, so direction comes from
			// IsCountUp alone.
			t1.RunFlags.IsDirReversed = 0;
			t1.RunFlags.IsContinue = 1;
			t1.RunFlags.IsFlash0 = 0; 

			await HAL.SetTimer1_ActiveDisplays (dt);		 
		}

        void BtnCancelSingleDisplaySelected_Click (object sender, EventArgs e)
        {
            HAL.IsSelectedDisplayMode = false;
            App.Me.TH.RebuildDisplaysList();
            // OnAppearing is re-run to reload settings and refresh the single-display panel's
            // visibility; it is async void, so it is not awaited.
            OnAppearing ();
        }


    }
}
