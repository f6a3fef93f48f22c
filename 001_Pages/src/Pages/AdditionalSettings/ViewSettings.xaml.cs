/*
 * Settings page that edits the smallest and largest time unit of the display list's target
 * display. On appearing it refreshes the target's displayed options and binds the page to it. A
 * tap shows an action sheet of DisplayRangeLock names, stores the chosen position in the target's
 * option bits, and sends those option bytes to every display in the list. Leaving the page unbinds
 * it and saves settings on all listed displays in parallel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Valmezo;
using Valmezo.Helpers;
using Valmezo.Models;
using Xamarin.Forms;
using static Valmezo.Enumeration.Enumerations;

namespace D6500.Pages.DisplaySettingNav
{
    public partial class ViewSettings : ContentPage
    {
        private Display _TargetDisplay;

        public ViewSettings()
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
            // Cleared before the save; SetBinding sets it again on the next appearance.
            BindingContext = null;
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
            _TargetDisplay = pgDisplayList.TargetDisplay;
            _TargetDisplay.UpdateDisplayedOptions();
            BindingContext = _TargetDisplay;
        }

        async void SmallestUnit_Tapped(object sender, EventArgs e)
        {
            int index = await RangeLockPrompt("Smallest Time Unit");
            // A negative index means the sheet was dismissed or cancelled, and nothing is changed
            // or sent.
            if (index < 0) return;

            // The position in the sheet is stored as the option value, so the two agree only while
            // the enum values run 0, 1, 2 in declaration order.
            _TargetDisplay.OptionBits.Display_STU = index;
            _TargetDisplay.UpdateDisplayedOptions();
            await SetOptions();
        }

        async void LargestUnit_Tapped(object sender, EventArgs e)
        {
            int index = await RangeLockPrompt("Largest Time Unit");
            if (index < 0) return;

            _TargetDisplay.OptionBits.Display_LTU = index;
            _TargetDisplay.UpdateDisplayedOptions();
            await SetOptions();
        }

        /// <summary>
        /// Offers the DisplayRangeLock names with spaces and returns the chosen one's position in
        /// value order, or -1. A dismissed sheet gives null, and Cancel gives "Cancel", which
        /// IndexOf does not find.
        /// </summary>
        async Task<int> RangeLockPrompt(string title)
        {
            List<string> Options = Enum.GetValues(typeof(DisplayRangeLock)).Cast<DisplayRangeLock>()
                .Select(u => GenFunc.PrintEnumToStringWithSpaces(u)).ToList();

            string result = await DisplayActionSheet(title, "Cancel", null, Options.ToArray());
            if (string.IsNullOrEmpty(result)) return -1;

            return Options.IndexOf(result);
        }

        Task SetOptions()
        {
            var tasks = new List<Task>();

            // Every listed display gets the target's option bytes, so a single choice applies to
            // the whole list.
            foreach (var d in pgDisplayList.DisplayList)
                tasks.Add(HAL.SetOptionsPreserveSize(_TargetDisplay.OptionBits.bytevalue, d));

            return Config.TaskWhenAll_Safe(tasks);
        }
    }
}
