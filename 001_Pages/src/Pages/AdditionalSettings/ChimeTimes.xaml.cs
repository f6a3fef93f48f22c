/*
 * Lets the user edit the target display's six chime times, and on leaving sends them to every
 * listed display. When the page appears it takes the target display from pgDisplayList, refreshes
 * its shown options and binds to it. The query value picks the header labels. Each chime tap
 * prompts for a time, parses it with AM/PM handling, stores it in the display's chime list and
 * refreshes the bound text. Leaving the page relies on the target display that appearing already
 * set.
 */
using Valmezo.Models;
using Valmezo.Helpers;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Threading.Tasks;
using System.Linq;
using System.Net.Sockets;

namespace D6500.Pages.ChimeSettingNav
{
    [QueryProperty(nameof(chimetype), nameof(chimetype))]
    public partial class ChimeTimes : ContentPage
    {
        string _chimetype = "";
        public string chimetype
        {
            get { return _chimetype; }
            // The value is unescaped, so a percent-encoded query value compares as plain text. A
            // null value becomes empty.
            set { _chimetype = Uri.UnescapeDataString(value ?? string.Empty); OnPropertyChanged(nameof(chimetype)); }
        }

        Display _TargetDisplay;

        public ChimeTimes()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            SetBinding();
        }

        protected async override void OnDisappearing()
        {
            base.OnDisappearing();
            BindingContext = null;
            
            //Send chime and reload times to displays
            List<TimeSpan> TList = new List<TimeSpan>
            {
                _TargetDisplay.TimerList[0].ReloadTime,
                _TargetDisplay.TimerList[1].ReloadTime,
            };

            // The reload times come from the first two timers, so TimerList needs at least two
            // entries.
            await SetChimeReloadTimes(_TargetDisplay.ChimeTimeList, TList);
        }

        async Task SetChimeReloadTimes(List<TimeSpan> CTL, List<TimeSpan> RTL)
        {
            List<Task<bool>> Tasks = new List<Task<bool>>();
            foreach (Display D in pgDisplayList.DisplayList)
            {
                // Every display's task is started before any is awaited, so all displays are
                // updated concurrently. Each failure is reported with that display's IP.
                Tasks.Add(Config.RunFuncShowErrors(D.SetChimeandReloadTimes(CTL, RTL), D.IP + " Err setting chime times"));
            }
            await Config.TaskWhenAll_Safe(Tasks);
        }

        void SetBinding()
        {
            _TargetDisplay = pgDisplayList.TargetDisplay;
            _TargetDisplay.UpdateDisplayedOptions();

            BindingContext = _TargetDisplay;

            // Any value other than "Clock", including an empty one, shows the Timer 1 label and
            // the second timer header.
            if (chimetype == "Clock")
            {
                lblT1Category.Text = "Clock";
            }
            else
            {
                lblT1Category.Text = "Timer 1";
                stkMenuHeaderT2.IsVisible = true;
            }
        }

        async void Chime1_Tapped(object sender, EventArgs e)
        {
            TimeSpan? TS = await ChimeTimePrompt(1, _TargetDisplay.Chime1Text);
            if (TS == null) { return; }

            // Chime n is stored at index n-1, so ChimeTimeList needs six entries. A cancelled or
            // invalid prompt returns null and leaves the stored time unchanged.
            _TargetDisplay.ChimeTimeList[0] = (TimeSpan)TS;
            _TargetDisplay.UpdateDisplayedOptions();
        }

        async void Chime2_Tapped(object sender, EventArgs e)
        {
            TimeSpan? TS = await ChimeTimePrompt(2, _TargetDisplay.Chime2Text);
            if (TS == null) { return; }

            _TargetDisplay.ChimeTimeList[1] = (TimeSpan)TS;
            _TargetDisplay.UpdateDisplayedOptions();
        }

        async void Chime3_Tapped(object sender, EventArgs e)
        {
            TimeSpan? TS = await ChimeTimePrompt(3, _TargetDisplay.Chime3Text);
            if (TS == null) { return; }
            
            _TargetDisplay.ChimeTimeList[2] = (TimeSpan)TS;
            _TargetDisplay.UpdateDisplayedOptions();
        }

        async void Chime4_Tapped(object sender, EventArgs e)
        {
            TimeSpan? TS = await ChimeTimePrompt(4, _TargetDisplay.Chime4Text);
            if (TS == null) { return; }

            _TargetDisplay.ChimeTimeList[3] = (TimeSpan)TS;
            _TargetDisplay.UpdateDisplayedOptions();
        }

        async void Chime5_Tapped(object sender, EventArgs e)
        {
            TimeSpan? TS = await ChimeTimePrompt(5, _TargetDisplay.Chime5Text);
            if (TS == null) { return; }
            _TargetDisplay.ChimeTimeList[4] = (TimeSpan)TS;
            _TargetDisplay.UpdateDisplayedOptions();
        }

        async void Chime6_Tapped(object sender, EventArgs e)
        {
            TimeSpan? TS = await ChimeTimePrompt(6, _TargetDisplay.Chime6Text);
            if (TS == null) { return; }

            _TargetDisplay.ChimeTimeList[5] = (TimeSpan)TS;
            _TargetDisplay.UpdateDisplayedOptions();
        }
        
        async Task<TimeSpan?> ChimeTimePrompt(int ChimeIdx, string PreviousChimeTime)
        {
            TimeSpan OffsetToAdd = TimeSpan.Zero;

            var ret = await Config.DisplayPromptMainPageAlphaCaps($"Set Chime Time {ChimeIdx}", "e.g. 10:30 AM or 10:30:05", "Set", "Cancel", PreviousChimeTime, 11);
            if (String.IsNullOrEmpty(ret)) { return null; }

            ret = ret.ToUpper();

            // This checks for a P anywhere in the input, before the AM/PM letters are stripped
            // below.
            if (ret.Contains("P"))
            {
                OffsetToAdd += TimeSpan.FromHours(12);
            }
            bool isAm = ret.Contains("A");

            //Sanitize input for anything that might break TimeSpan.Parse
            ret = ret.Replace("A", "");
            ret = ret.Replace("P","");

            ret = ret.Replace("M","");

            // A failed parse shows an alert and returns null, so the caller keeps the old time.
            if (!TimeSpan.TryParse(ret, System.Globalization.CultureInfo.CurrentCulture, out TimeSpan TS))
            {
                Config.DisplayAlertMainPage("Set Clock Time", $"Invalid format for '{ret}'");
                return null;
            }

            // Only hours below 12 are shifted, and a 12 o'clock time with AM is moved back to
            // midnight. For example, "2:15 PM" parses as 02:15 and becomes 14:15. "12:30 AM"
            // becomes 00:30. "12:30 PM" and "14:00 PM" stay as they are.
            if (TS < TimeSpan.FromHours(12))
            {
                TS += OffsetToAdd;
            }
            else if (isAm && TS < TimeSpan.FromHours(13))
            {
                TS -= TimeSpan.FromHours(12);
            }

            return TS;
        }
    }
}
