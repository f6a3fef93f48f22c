/*
 * Lists a display's property values as labels and offers a confirmed firmware update for it. The
 * constructor fixes the display once, and OnAppearing rebuilds the labels each time the page
 * shows.
 */
using Valmezo.Models;
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using PCiOS = Xamarin.Forms.PlatformConfiguration.iOS;

using Valmezo;
using Valmezo.Helpers;

using System.Reflection;

namespace D6500.Pages
{
    public partial class pgDisplayInfo : ContentPage
    {

        private Display _Display;


        public pgDisplayInfo()
            : this(null)
        {
        }

        /// <summary>
        /// The display comes from the argument, else the list page's static target, else the
        /// default display.
        /// </summary>
        public pgDisplayInfo(Display disp)
        {

            //Display from pgDisplayList > Constructor, hack to pass Display w/o constructor
            this._Display = disp ?? pgDisplayList.TargetDisplay ?? Display.GetDefaultDisplay();
            this.InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // With no display from any source, the page stays empty.
            if (_Display == null)
                return;


            // A plain Label style is kept if the resource lookup throws.
            Style lblSetting = new Style(typeof(Label));
            try
            {
                lblSetting = GenFunc.GetStyleFromApplicationResource("StyleLblSettings");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

            SL0.Children.Clear();   // appearing again (back from another tab) lists the display once
            foreach (PropertyInfo p in typeof(Display).GetProperties())
            {
                // Properties are taken in reflection order, so OptionBytes and every property
                // returned after it are left out.
                if (p.Name == nameof(Display.OptionBytes))
                    break;

                var val = p.GetValue(_Display);
                Label lbl = new Label()
                {
                    Style = lblSetting,
                    Text = $"{p.Name} = {val}"
                };

                SL0.Children.Add(lbl);
            }

        }


        private async void UpdateFirmware_OnClicked(object sender, EventArgs e)
        {
            // Only a true result, from the Update button, lets the update run.
            if (!await Config.DisplayAlertMainPage_Task("Update Firmware", "If an update is available, the display will be offline for 3-5 minutes.", "Update", "Cancel"))
                return;

            await _Display.UpdateFirmware();
        }

    }
}
