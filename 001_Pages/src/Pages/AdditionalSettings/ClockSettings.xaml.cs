/*
 * Shows and edits the clock options of the display chosen in pgDisplayList. When the page appears,
 * it binds to that target display. The switch handlers change the display's option bits and send
 * the whole option byte to every display in the list. When the page disappears, it unbinds and
 * saves each listed display's settings over TCP. The isDoneLoading flag is cleared around binding
 * changes, so switch events raised then do not write options.
 */
using Valmezo.Helpers;
using Valmezo.Models;
using Valmezo.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace D6500.Pages
{
    public partial class ClockSettings : ContentPage
    {
        /// <summary>
        /// False while the binding context is being swapped, and the toggle handlers return early
        /// while it is false.
        /// </summary>
        private bool isDoneLoading;
        private Display _TargetDisplay;

        public ClockSettings()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            SetBinding();
        }

        protected override async void OnDisappearing()
        {
            base.OnDisappearing();
            // Cleared while unbinding, so any Toggled events caused by dropping the context are
            // ignored instead of sending options.
            isDoneLoading = false;
            BindingContext = null;
            isDoneLoading = true;
            await SaveChanges();
        }

        async Task SaveChanges()
        {
            var tasks = new List<Task<bool>>();

            foreach (var d in pgDisplayList.DisplayList)
                tasks.Add(Config.RunFuncShowErrors(d.SaveSettingsTCP(), d.IP + " Err save settings"));

            await Config.TaskWhenAll_Safe(tasks);
        }

        private void SetBinding()
        {
            isDoneLoading = false;
            _TargetDisplay = pgDisplayList.TargetDisplay;
            // Refreshes the values the switches bind to before the context is set.
            _TargetDisplay.UpdateDisplayedOptions();
            BindingContext = _TargetDisplay;
            isDoneLoading = true;
        }

        async void ChimeSettings_Tapped(Object sender, EventArgs e)
        {
            await TryShellNavigate_PushAsync("chimesettings");
        }

        async void ChimeTimes_Tapped(Object sender, EventArgs e)
        {
            await TryShellNavigate_PushAsync("chimetimes?chimetype=Clock");
        }

        async void Format_Tapped(Object sender, EventArgs e)
        {
            if (isDoneLoading == false) return;

            if (!(sender is Switch s)) return;

            // An on switch stores 1 and an off switch stores 0.
            _TargetDisplay.OptionBits.WallClock_Is24hr = s.IsToggled ? 1 : 0;
            _TargetDisplay.UpdateDisplayedOptions();
            await SetOptions();
        }

        async void SuppressLeadingZero_Tapped(Object sender, EventArgs e)
        {
            if (isDoneLoading == false) return;

            if (!(sender is Switch s)) return;

            _TargetDisplay.OptionBits.WallClock_ZeroSup = s.IsToggled ? 1 : 0;
            _TargetDisplay.UpdateDisplayedOptions();
            await SetOptions();
        }

        async void ViewSettings_Tapped(Object sender, EventArgs e)
        {
            await TryShellNavigate_PushAsync("viewsettings");
        }

        Task SetOptions()
        {
            var tasks = new List<Task>();

            foreach (var d in pgDisplayList.DisplayList)
                tasks.Add(HAL.SetOptionsPreserveSize(_TargetDisplay.OptionBits.bytevalue, d));

            return Config.TaskWhenAll_Safe(tasks);
        }

        async Task TryShellNavigate_PushAsync(string s)
        {
            try
            {
                // Failures are reported instead of rethrown, since every caller is an async void
                // tap handler.
                await Shell.Current.GoToAsync(s);
            }
            catch (Exception e)
            {
                AnalyticsService.Report(e);
            }
        }
    }
}
