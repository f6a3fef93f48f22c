/*
 * Lets the user edit the on-zero timer options of the display selected in pgDisplayList and sends
 * them to every display in that list. When the page appears it binds to that target display. Each
 * switch handler, and the chime action sheet, writes one or two fields of the display's
 * OptionBits, refreshes the displayed options, then calls SetOptions. The _isDoneLoading flag is
 * cleared while the binding context is set or cleared, so switch handlers that fire during that
 * time return without changing or sending anything.
 */
using System;
using System.Threading.Tasks;

using Valmezo.Helpers;
using Valmezo.Models;

using Xamarin.Forms;

namespace D6500.Pages
{
    public partial class OnZeroEvent : ContentPage
    {
        #region Vars

        /// <summary>
        /// Display taken from pgDisplayList on each appearance; its OptionBits are edited here and
        /// their bytes are what SetOptions sends to every display.
        /// </summary>
        private Display _TargetDisplay;
        /// <summary>
        /// False while BindingContext is being replaced; every switch handler checks it first and
        /// returns early when it is false.
        /// </summary>
        private bool _isDoneLoading;

        #endregion

        #region Public Methods

        public OnZeroEvent()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            SetBinding();
        }


        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Clearing the binding context sits inside the flag so a toggle it causes is not sent
            // as a user change.
            _isDoneLoading = false;
            BindingContext = null;
            _isDoneLoading = true;
        }

        #endregion

        #region Private Methods

        void SetBinding()
        {
            _isDoneLoading = false;

            _TargetDisplay = pgDisplayList.TargetDisplay;
            _TargetDisplay.UpdateDisplayedOptions();
            BindingContext = _TargetDisplay;

            _isDoneLoading = true;
        }

        async void ChimeSelector_Tapped(object sender, EventArgs e)
        {
            // The chosen index is stored as the chime value, so "Off" gives 0, "Chime Once" 1 and
            // "Chime Continuous" 2.
            string[] Options = { "Off", "Chime Once", "Chime Continuous" };
            var action = await DisplayActionSheet("Chime on Zero", "Cancel", null, Options);

            // A dismissed sheet can yield null or empty text, and nothing is written then.
            if (string.IsNullOrEmpty(action))
                return;

            var id = Array.IndexOf(Options, action);

            // Choosing "Cancel" returns its title, which is not in Options, so IndexOf gives -1
            // and the options stay unchanged.
            if (id < 0)
                return;

            _TargetDisplay.OptionBits.Timer_OnZero_Chime = id;
            _TargetDisplay.UpdateDisplayedOptions();
            await SetOptions();
        }

        async void IsFlashToggle_Tapped(object sender, EventArgs e)
        {

            if (!_isDoneLoading)
                return;

            var s = sender as Switch;
            if (s is null)
                return;

            _TargetDisplay.OptionBits.Timer_OnZero_Flash = s.IsToggled ? 1 : 0;
            _TargetDisplay.UpdateDisplayedOptions();
            await SetOptions();

        }

        async void IsReloadToggle_Tapped(object sender, EventArgs e)
        {

            if (!_isDoneLoading)
                return;

            var s = sender as Switch;
            if (s is null)
                return;

            _TargetDisplay.OptionBits.Timer_OnZero_Reset = s.IsToggled ? 1 : 0;
            _TargetDisplay.UpdateDisplayedOptions();
            await SetOptions();

        }

        async void IsReloadContinueToggle_Tapped(object sender, EventArgs e)
        {

            if (!_isDoneLoading)
                return;

            var s = sender as Switch;
            if (s is null)
                return;

            // This one switch drives two fields: on sets both reset and start to 1, off sets both
            // to 0 and so also clears the reset field the reload switch sets.
            _TargetDisplay.OptionBits.Timer_OnZero_Reset = s.IsToggled ? 1 : 0;
            _TargetDisplay.OptionBits.Timer_OnZero_Start = s.IsToggled ? 1 : 0;
            _TargetDisplay.UpdateDisplayedOptions();
            await SetOptions();

        }

        async void StartNextTimerToggle_Tapped(object sender, EventArgs e)
        {

            if (!_isDoneLoading)
                return;

            var s = sender as Switch;
            if (s is null)
                return;

            _TargetDisplay.OptionBits.Timer_OnZero_StartNT = s.IsToggled ? 1 : 0;
            _TargetDisplay.UpdateDisplayedOptions();
            await SetOptions();

        }

        async void IsCountUpToggle_Tapped(object sender, EventArgs e)
        {

            if (!_isDoneLoading)
                return;

            var s = sender as Switch;
            if (s is null)
                return;

            _TargetDisplay.OptionBits.Timer_OnZero_CountUp = s.IsToggled ? 1 : 0;
            _TargetDisplay.UpdateDisplayedOptions();
            await SetOptions();

        }

        /// <summary>
        /// Starts one send of the target's option bytes per display in pgDisplayList, all at once,
        /// and returns a single task from Config.TaskWhenAll_Safe; with an empty list no send
        /// starts.
        /// </summary>
        Task SetOptions()
        {
            var tasks = new System.Collections.Generic.List<Task>();

            foreach (var d in pgDisplayList.DisplayList)
                tasks.Add(HAL.SetOptionsPreserveSize(_TargetDisplay.OptionBits.bytevalue, d));

            return Config.TaskWhenAll_Safe(tasks);
        }

        #endregion

    }
}
