/*
 * Xamarin.Forms page that shows and sets the real-time clock of the master display and the other
 * active displays. Each time it appears it pauses polling, loads the master display's settings,
 * offers to switch the timer into clock mode, and reads the current clock time. It then resumes
 * polling and updates what is visible. The user can type a 12-hour time or copy the phone's time;
 * either value is stored on the master display and then sent to all active displays.
 */
using System;
using Valmezo.Enumeration;
using Valmezo.Helpers;
using Valmezo.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace D6500.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class pgClock : ContentPage
    {
        public pgClock()
        {
            InitializeComponent();
        }

        protected override async void OnAppearing()
        {
            // Polling is paused while settings load. Any exception is only logged, so polling
            // always restarts afterwards.
            App.Me.TH.StopPollTimer();
            try { await OnAppearingBackgroundLoad(); }
            catch (Exception ex) { Console.WriteLine(ex); }
            App.Me.TH.StartPollTimer();
            SetBinding();
        }

        private async System.Threading.Tasks.Task OnAppearingBackgroundLoad()
        {
            Display aDisplay = HAL.MasterDisplay;
            await HAL.Master_LoadSettings(Display.MessagePriority.Standard);
            if (aDisplay.TimerStatus.Mode != Display.TmrMode.Clock)
            {
                if (await Config.DisplayAlertMainPage_Task("Alerts", "Change mode to Clock?", "Yes", "No"))
                {
                    await HAL.SetTimerStatus_ActiveDisplays(aDisplay.TimerStatus.ViewTmr, Display.TmrMode.Clock);
                    // Switching to clock mode also sets the display range to seconds through hours
                    // and zeroes the time zone and DST bits, then pushes all option bytes
                    // together.
                    aDisplay.OptionBits.Display_STU = (int)Enumerations.DisplayRangeLock.Seconds;
                    aDisplay.OptionBits.Display_LTU = (int)Enumerations.DisplayRangeLock.Hours;
                    aDisplay.OptionBits.WallClock_NTPTimeZone = 0;
                    aDisplay.OptionBits.WallClock_UseDST = 0;
                    await HAL.SetOptions_ActiveDisplays(aDisplay.OptionBits.bytevalue);
                }
            }
            // If the read fails, the time is set to zero so the stale text is not left showing.
            if (!await aDisplay.GetRealTimeClock(Display.MessagePriority.Standard))
            {
                Config.ShowToast("Failed to read current clock time", false);
                aDisplay.RealTimeClockTime = TimeSpan.Zero;
                aDisplay.UpdateClockTimeText();
            }
        }

        private void SetBinding()
        {
            StkSingleIpMode.IsVisible = HAL.IsSelectedDisplayMode;
        }

        private async void EditClockTime_Tapped(object sender, EventArgs e)
        {
            TimeSpan offset = TimeSpan.Zero;
            string value = await Config.DisplayPromptMainPageAlphaCaps("Set Clock Time", "e.g. 11:45:03 AM", "Set", "Cancel", HAL.MasterDisplay.ClockTimeText, 11);
            if (String.IsNullOrEmpty(value)) return;
            value = value.ToUpper();
            // Worked cases: "1:30:00 PM" gets a 12-hour offset and parses as 1:30, so it becomes
            // 13:30. "12:15 AM" parses as 12:15, which is not under 12 and is AM, so it becomes
            // 0:15. "12:15 PM" stays 12:15.
            if (value.Contains("P")) offset += TimeSpan.FromHours(12);
            bool isAm = value.Contains("A");
            // Removing A, P and M leaves only the numeric part for TimeSpan parsing.
            value = value.Replace("A", "");
            value = value.Replace("P", "");
            value = value.Replace("M", "");

            TimeSpan outTime;
            if (!TimeSpan.TryParse(value, System.Globalization.CultureInfo.CurrentCulture, out outTime))
            {
                Config.DisplayAlertMainPage("Set Clock Time", "Invalid format for '" + value + "'");
                return;
            }
            if (outTime < TimeSpan.FromHours(12)) outTime += offset;
            else if (isAm && outTime < TimeSpan.FromHours(13)) outTime -= TimeSpan.FromHours(12);
            HAL.MasterDisplay.RealTimeClockTime = outTime;
            HAL.MasterDisplay.UpdateClockTimeText();
            await HAL.SetRealTimeClock_ActiveDisplays();

        }

        /// <summary>
        /// take system time and round it to the nearest second
        /// </summary>
        private async void btnMatchPhoneTime_Tapped(object sender, EventArgs e)
        {
            DateTime systemTime = DateTime.Now;
            // Example: a time of 10:00:00.6 becomes 36000.6 seconds, rounds to 36001, and gives
            // 10:00:01.
            long roundseconds = (long)Math.Round(systemTime.Ticks / (double)TimeSpan.TicksPerSecond);
            systemTime = new DateTime(roundseconds * TimeSpan.TicksPerSecond);
            HAL.MasterDisplay.RealTimeClockTime = systemTime.TimeOfDay;
            HAL.MasterDisplay.UpdateClockTimeText();
            await HAL.SetRealTimeClock_ActiveDisplays();

        }

        private void BtnCancelSingleDisplaySelected_Click(object sender, EventArgs e)
        {
            HAL.IsSelectedDisplayMode = false;
            App.Me.TH.RebuildDisplaysList();
            // Re-running the appearing logic reloads settings and the clock for the rebuilt list
            // of displays.
            OnAppearing();
        }

        private async void ClockOptions_Tapped(object sender, EventArgs e)
        {
            // These static fields pass context to the options page, so they must be set before
            // navigating.
            pgDisplayList.DisplayList = HAL.ActiveDisplays;
            pgDisplayList.TargetDisplay = HAL.MasterDisplay;
            pgDisplayList.MultipleDisplaySetOptionsMode = HAL.IsSelectedDisplayMode;
            await Shell.Current.GoToAsync("specificclocksettings");
        }
    }
}
