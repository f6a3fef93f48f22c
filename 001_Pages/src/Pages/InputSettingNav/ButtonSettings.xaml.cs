/*
 * Edits the button input options of one display and pushes them to every display in the list. When
 * the page appears, it takes the target display from pgDisplayList, refreshes the target's option
 * text and binds the page to it. Each tap handler asks the user for a value, writes it into the
 * target's OptionBits, refreshes the text, then calls SetOptions. SetOptions sends the target's
 * option byte to each display in pgDisplayList.DisplayList.
 */
using Valmezo;
using Valmezo.Helpers;
using Valmezo.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace D6500.Pages.InputSettingNav
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ButtonSettings : ContentPage
    {
        /// <summary>
        /// Set only in SetBinding, so the tap handlers depend on OnAppearing having run first.
        /// </summary>
        private Display _TargetDisplay;

        public ButtonSettings()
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

            // Detaches the page from the display while hidden; the next OnAppearing binds again
            // and picks up whatever target is current then.
            BindingContext = null;
        }

        /// <summary>
        /// Refreshes the displayed options before binding, so the bound text matches OptionBits
        /// when the page appears.
        /// </summary>
        private void SetBinding()
        {
            // Update the local instance for easier access
            _TargetDisplay = pgDisplayList.TargetDisplay;

            // Read the options
            _TargetDisplay.UpdateDisplayedOptions();

            // Set the binding context
            BindingContext = _TargetDisplay;
        }

        #region Event Handlers

        private async void DebounceTime_Tapped(object sender, EventArgs e)
        {
            int promptReply = await Config.PromptForNumericOption("Button Debounce Time (ms)", "Range 0-255", 0, 255, _TargetDisplay.BtnDebounceTimeText);

            // A negative reply is taken as a cancel, and the options stay unchanged.
            if (promptReply < 0)
                return;

            // The order is write bits, refresh text, then send, so the page and the displays get
            // the same value.
            _TargetDisplay.OptionBits.BtnDebounceTime = promptReply;
            _TargetDisplay.UpdateDisplayedOptions();

            await SetOptions();
        }

        private async void Input1Type_Tapped(object sender, EventArgs e)
        {
            string AlertReply;
            List<string> Options = new List<string>
            {
                "Normally Open",
                "Normally Closed"
            };

            // Picking "Cancel" returns a string that is not in Options, and dismissing the sheet
            // can give null or empty; the two checks below catch both.
            AlertReply = await DisplayActionSheet("Input 1 Type", "Cancel", null, Options.ToArray());

            if (string.IsNullOrEmpty(AlertReply))
                return;

            int Index = Options.IndexOf(AlertReply);

            if (Index < 0)
                return;

            // The list position is stored as the bit value: "Normally Open" is 0 and "Normally
            // Closed" is 1, so reordering Options would invert the setting.
            _TargetDisplay.OptionBits.Input1_IsNC = Index;
            _TargetDisplay.UpdateDisplayedOptions();

            await SetOptions();
        }

        private async void Input1State_Tapped(object sender, EventArgs e)
        {
            string AlertReply;
            List<string> Options = new List<string>
            {
                "Momentary",
                "Change Of State"
            };

            AlertReply = await DisplayActionSheet("Input 1 State", "Cancel", null, Options.ToArray());

            if (string.IsNullOrEmpty(AlertReply))
                return;

            int Index = Options.IndexOf(AlertReply);

            if (Index < 0)
                return;

            // Here "Momentary" stores 0 and "Change Of State" stores 1.
            _TargetDisplay.OptionBits.Input1_IsCS = Index;
            _TargetDisplay.UpdateDisplayedOptions();

            await SetOptions();
        }

        private async void Input2Type_Tapped(object sender, EventArgs e)
        {
            string AlertReply;
            List<string> Options = new List<string>
            {
                "Normally Open",
                "Normally Closed"
            };

            AlertReply = await DisplayActionSheet("Input 2 Type", "Cancel", null, Options.ToArray());

            if (string.IsNullOrEmpty(AlertReply))
                return;

            int Index = Options.IndexOf(AlertReply);

            if (Index < 0)
                return;

            // This uses the same index-to-bit mapping as Input 1 Type, but writes the Input 2
            // field.
            _TargetDisplay.OptionBits.Input2_IsNC = Index;
            _TargetDisplay.UpdateDisplayedOptions();

            await SetOptions();
        }

        private async void Input2State_Tapped(object sender, EventArgs e)
        {
            string AlertReply;
            List<string> Options = new List<string>
            {
                "Momentary",
                "Change Of State"
            };

            AlertReply = await DisplayActionSheet("Input 2 State", "Cancel", null, Options.ToArray());

            if (string.IsNullOrEmpty(AlertReply))
                return;

            int Index = Options.IndexOf(AlertReply);

            if (Index < 0)
                return;

            // This uses the same mapping as Input 1 State: "Momentary" is 0 and "Change Of State"
            // is 1.
            _TargetDisplay.OptionBits.Input2_IsCS = Index;
            _TargetDisplay.UpdateDisplayedOptions();

            await SetOptions();
        }

        #endregion Event Handlers


        #region Helper Methods
        /// <summary>
        /// Starts one send per display before waiting, so the sends run at the same time. Each
        /// display gets the target display's bytevalue, not its own.
        /// </summary>
        private Task SetOptions()
        {
            List<Task> TaskList = new List<Task>();

            foreach (Display display in pgDisplayList.DisplayList)
            {
                TaskList.Add(HAL.SetOptionsPreserveSize(_TargetDisplay.OptionBits.bytevalue, display));
            }

            return Config.TaskWhenAll_Safe(TaskList);
        }
        #endregion
    }
}
