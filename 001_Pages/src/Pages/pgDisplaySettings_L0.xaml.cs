/*
 * Settings page for one target display, or for a group of displays when
 * pgDisplayList.MultipleDisplaySetOptionsMode is set. Each time the page appears, it copies
 * pgDisplayList.TargetDisplay into the active switch, the pin label and the name label. Its
 * handlers push edits through App.Me.TH.AddorUpdateDisplay, and renaming first changes the name on
 * the device itself through ChangeDisplayName. The active toggle and the navigation taps share the
 * isClicked flag, so a second tap is ignored while one is running. On leaving, displays are saved
 * to the database and then each listed display has its settings sent over TCP.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Valmezo;
using Valmezo.Helpers;
using Valmezo.Models;
using Valmezo.Services;
using Xamarin.Forms;

using System.Text.RegularExpressions;

namespace D6500.Pages
{
    public partial class pgDisplaySettings_L0 : ContentPage
    {
        #region Variables
        /// <summary>
        /// Set while the toggle handler or a guarded navigation handler runs; each of them returns
        /// at once if it is already true, so they cannot overlap.
        /// </summary>
        private bool isClicked = false;
        /// <summary>
        /// False while SetBinding writes control values, so the Toggled event raised by that write
        /// is not treated as a user change.
        /// </summary>
        private bool isDoneLoading = false;
        /// <summary>
        /// Copied from pgDisplayList.TargetDisplay on every SetBinding; the tap handlers use it as
        /// the display being edited.
        /// </summary>
        private Display _TargetDisplay;
        #endregion

        public pgDisplaySettings_L0()
        {
            InitializeComponent();
        }

        //When optional page loads
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Rebinding on every appearance picks up a target chosen on the list page since the
            // last visit.
            SetBinding();
        }
        protected override async void OnDisappearing()
        {
            base.OnDisappearing();
            isDoneLoading = false;
            // The database save runs synchronously, before any device save starts.
            App.Me.TH.SaveDisplaysToDatabase();
            isDoneLoading = true;
            await SaveChanges();
        }
        private async Task SaveChanges()
        {

            List<Task<bool>> ResultList = new List<Task<bool>>();

            foreach (var yDisplay in pgDisplayList.DisplayList)
            {
                // Each display's TCP save is started here and not awaited one by one, so all
                // displays are contacted at the same time; the IP in the label tells which one
                // failed.
                ResultList.Add(Config.RunFuncShowErrors(yDisplay.SaveSettingsTCP(), yDisplay.IP + " Err save settings"));
            }
            await Config.TaskWhenAll_Safe(ResultList);
        }
        private void SetBinding()
        {
            _TargetDisplay = pgDisplayList.TargetDisplay;
            // With no target there is nothing to show, and the controls keep whatever values they
            // had.
            if (_TargetDisplay == null)
            {
                return;
            }
            isDoneLoading = false;
            // Setting IsToggled raises IsActiveToggle_Toggled, which returns early because
            // isDoneLoading is false.
            IsActiveToggle.IsToggled = _TargetDisplay.Active;
            lblPin.Text = _TargetDisplay.Pin;
            lblDisplayName.Text = (pgDisplayList.MultipleDisplaySetOptionsMode ? "<Multiple Displays>" : _TargetDisplay.Name).Trim();
            
            isDoneLoading = true;
        }
        #region Events
        //*****************************************************
        #region ***IsActiveToggle***

		private async void IsActiveToggle_Toggled(object sender, ToggledEventArgs e)
		{
			if (!isDoneLoading) { return; }
			Switch objSwitch = sender as Switch;
			if (objSwitch == null) { return; }
            if (isClicked) { return; }

            try
            {
			    isClicked = true;

                // In single mode only the target display changes, and no confirmation is asked.
                if (!pgDisplayList.MultipleDisplaySetOptionsMode)
			    {
				    await App.Me.TH.AddorUpdateDisplay(_TargetDisplay, IsActive: objSwitch.IsToggled);
				    return;
			    }

			    // A group change must be confirmed first; answering No returns before any display
			    // is touched.
			    if (!await Config.DisplayAlertMainPage_Task("Alerts", "Do you want to set all displays to " + (objSwitch.IsToggled ? "Active" : "Inactive") + "?", "Yes", "No")) { return; }

			    // The group update walks App.Me.TH.GetAllDisplays, not pgDisplayList.DisplayList,
			    // and the database save follows the whole loop.
			    foreach (Display yDisplay in App.Me.TH.GetAllDisplays())
			    {
				    await App.Me.TH.AddorUpdateDisplay(yDisplay, IsActive: objSwitch.IsToggled);
			    }
			    //Save all displays to database
			    App.Me.TH.SaveDisplaysToDatabase();
            }

			finally
			{
				// Cleared in finally, so an exception or an early return does not leave every
				// guarded handler blocked.
				isClicked = false;
			}
            
		}
		#endregion
        //*****************************************************
        #region ***SetPin***
		private async void SetPin_Tapped(object sender, EventArgs e)
		{
            //Fields of Pin Number

            string pin = await Config.DisplayPromptMainPageNumeric(
                "Set Pin", "Pin Number", "Set", "Cancel", _TargetDisplay.Pin, 4);

            //cancel clicked
            if (string.IsNullOrEmpty(pin)) { return; }

            //accept new Pin if (text) contains numbers
            if (!Regex.IsMatch(pin, "^[0-9]*$"))
            {
                // Any non-digit character rejects the input; empty input was already handled as a
                // cancel.
                await Application.Current.MainPage.DisplayAlert("Set Pin Error", "Pin must be in format '0000'", "OK");

                return;
            }

            //convert to integer
            Int32.TryParse(pin,out int iNewPin);

            //if pin > 4 characters generate error
            if (iNewPin < 0 || iNewPin > 9999)
            {
                // Out-of-range values are rejected here before any display is changed.
                await Config.DisplayAlertMainPage_Task("Error", "Pin must be between 0-9999", "OK");
                
                return;
            }

            //Change the Pin
            _TargetDisplay.Pin = iNewPin.ToString("D4");
            // The pin was just stored in four-digit form: input 7 parses to 7 and is kept as
            // "0007". In group mode each display in pgDisplayList.DisplayList gets the same
            // number.
            if(!pgDisplayList.MultipleDisplaySetOptionsMode)
            {
                await App.Me.TH.AddorUpdateDisplay(_TargetDisplay, null, iNewPin);
            }
            else
            {
                foreach (var objDisplay in pgDisplayList.DisplayList)
                {
                    await App.Me.TH.AddorUpdateDisplay(objDisplay, null,iNewPin);
                }
            }

            // Rebinding refreshes lblPin from _TargetDisplay.Pin.
            SetBinding();

            return;
		}
		#endregion
        //*****************************************************
        #region ***SetDisplayName***

        private async void SetDisplayName_Tapped(object sender, EventArgs e)
		{
            // The name is asked for before the mode is checked; in group mode the entry is never
            // applied, because one name cannot go to several displays.
            string NewValue = await Config.DisplayPromptMainPageAlpha("Set Display Name", "Display Name", "Set", "Cancel", _TargetDisplay.Name, 15);

			//cancel clicked
			if (string.IsNullOrEmpty(NewValue)){return;}

            if (!pgDisplayList.MultipleDisplaySetOptionsMode)
            {
                Config.ShowLoadingDialog(false);

                try
                {
                    // The device is renamed first; any exception from ChangeDisplayName, such as a
                    // bad pin or no response, lands in the catch.
                    await ChangeDisplayName(_TargetDisplay, NewValue);                    
                }
                catch (Exception ex)
                {
                    Config.ShowToast(ex.Message, false);
                    Config.DismissLoadingDialog();
                    return;   // the display kept its name: so does the app
                }

                Config.DismissLoadingDialog();

                // The name in the app changes only after the device accepted it.
                _TargetDisplay.Name = NewValue;
                await App.Me.TH.AddorUpdateDisplay(_TargetDisplay);
            }
            else
            {
                await Config.DisplayAlertMainPage_Task(
                        "Error", "Cannot set same display name on multiple displays", "OK");
                return;
            }

			SetBinding();
		}
		#endregion
        //*****************************************************
        #region ***DisplaySettings***
		private async void DisplaySettings_Tapped(object sender, EventArgs e)
		{
            await Displaysettings_Async();
		}

		private async Task Displaysettings_Async()
		{
            if (isClicked) { return; }
            isClicked = true;
            
            try
            {
                // Navigation uses a registered Shell route; a failure is reported to
                // AnalyticsService and not shown to the user.
                await Shell.Current.GoToAsync("settings1");
            }
            catch (Exception ex)
            {
                AnalyticsService.Report(ex);
            }
            finally
            {
                isClicked = false;
            }
		}
		#endregion

		private async void WiFiSettings_Tapped(object? sender, EventArgs e)
		{
			await WiFiSettings_Async();
		}

		private async Task WiFiSettings_Async()
		{
			if (isClicked)
			{
				return;
			}
			isClicked = true;
			try
			{
				// Same isClicked guard as Displaysettings_Async, but errors only go to the
				// console.
				await Shell.Current.GoToAsync("wifi");
			}
			catch (System.Exception ex)
			{
				Console.WriteLine(ex.Message + "***" + ex.StackTrace);
			}
			finally
			{
				isClicked = false;
			}
		}

        private async Task ChangeDisplayName(Display Disp, string NewValue)
        {
            // A Firmware of 0 makes the method query the device with GetProdModelVersion before
            // renaming; a false result aborts with a no-response error.
            if (Disp.Firmware == 0)
            {
                if (!await Disp.GetProdModelVersion())
                {
                    throw new Exception("Display at IP=" + Disp.IP + " did not respond");
                }
            }
            try
            {
                if (!await Disp.SetDeviceName(NewValue))
                {
                    throw new Exception("Failed to set display name");
                }
            }
            catch (Exception ex)
            {
                // Only the exact invalid-pin message is rewritten into one that names the IP;
                // other exceptions are rethrown unchanged.
                if (ex.Message == "TCPCmd Error: Invalid Pin")
                {
                    throw new Exception("Invalid PIN for IP=" + Disp.IP + ". Failed to change name on device.");
                }
                else
                {
                    throw;
                }
                
            }

            // Only firmware above 136 gets the extra SaveSettingsWiFi call: 137 does, 136 does
            // not.
            if (Disp.Firmware > 136)
            {
                try
                {
                    if (!await Disp.SaveSettingsWiFi())
                    {
                        // A false result only shows a toast and returns normally, so the caller
                        // still updates the name in the app.
                        Config.ShowToast("Failed to save changes on display", false);
                        return;
                    }
                }
                catch (Exception ex)
                {
                    if (ex.Message == "TCPCmd Error: Invalid Pin")
                    {
                        throw new Exception("Invalid PIN for IP=" + Disp.IP + ". Failed to save settings.");
                    }
                    else
                    {
                        throw;
                    }

                }
            }
        }


        private async void InfoIconTapped(object? sender, EventArgs e)
        {
            try
            {
                // Unlike the other navigation handlers, this one is not guarded by isClicked.
                await Shell.Current.GoToAsync("displayinfo");
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex.Message + "***" + ex.StackTrace);
            }
        }
        #endregion

    }
}
