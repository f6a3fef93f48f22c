/*
 * Pushes WiFi settings from this Xamarin.Forms Shell page to every display in
 * pgDisplayList.DisplayList. The settings are SSID, password, an optional BSSID lock, pin, display
 * name, and either DHCP or a static IP, subnet and gateway. SSID and BSSID can arrive as Shell
 * query parameters and are copied into the labels when the page appears. Each Set..._Tapped
 * handler prompts for one value and checks it before writing it to its label. Wifi_Connect_Tapped
 * reads only those labels, configures each display, then updates or deletes that display's stored
 * record. Leaving the page saves the displays to the database.
 */
using System;
using Xamarin.Forms;
using System.Text.RegularExpressions;
using System.Net; //required IP address
using Valmezo.Services;
using Valmezo.Helpers;

namespace D6500.Pages
{
    [QueryProperty("SSID", "SSID")]
    [QueryProperty("BSSID", "BSSID")]
    public partial class WiFiConfiguration : ContentPage
    {
        private string _bssid = "";
        /// <summary>
        /// Query values arrive URL-encoded, so "My%20Net" is stored as "My Net"; a null value
        /// becomes an empty string rather than throwing.
        /// </summary>
        public string BSSID { get { return _bssid; } set { _bssid = Uri.UnescapeDataString(value ?? string.Empty); OnPropertyChanged(); } }
        
        private string _ssid = "";
        public string SSID { get { return _ssid; } set { _ssid = Uri.UnescapeDataString(value ?? string.Empty); OnPropertyChanged(); } }

        public WiFiConfiguration()
        {
            InitializeComponent();
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Labels are filled here rather than in the constructor, so query values applied after
            // construction still appear. Each appearance overwrites the SSID and BSSID labels with
            // the query values.
            SetBinding();
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Saves whatever TH currently holds, including records added, updated or deleted by
            // Wifi_Connect_Tapped.
            App.Me.TH.SaveDisplaysToDatabase();
        }
        private void SetBinding()
        {
            lblSSID.Text = _ssid;
            lblBSSID.Text = _bssid;
        }
        private async void Browse_Tapped(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("wifiscan");
        }
        private async void Wifi_Connect_Tapped(object sender, EventArgs e)
        {
            // Counts displays that did not report a successful change; any count above zero keeps
            // the page open instead of navigating back.
            int errors = 0;
            try
            {
                if (string.IsNullOrEmpty(lblSSID.Text))
                {
                    await DisplayAlert("Alert", "SSID cannot be blank", "OK"); return;
                }
                // The button stays hidden while the loop runs and reappears only on failure, so a
                // second tap cannot start an overlapping run.
                ConnectBtn.IsVisible = false;
                Config.ShowLoadingDialog(false);
                foreach (Valmezo.Models.Display disp in pgDisplayList.DisplayList)
                {
                    // Reset for each display; if ConfigureWiFi throws, the flag stays false and
                    // the display is counted as a failure.
                    bool IsConnectionChanged = false;
                    try
                    {
                        if (dhcpEnabled.IsToggled)
                        {
                            // In DHCP mode the static address fields are sent as empty strings.
                            // The BSSID is sent only when its checkbox is ticked.
                            IsConnectionChanged = await disp.ConfigureWiFi(lblSSID.Text, lblWiFiPwd.Text, chkBSSID.IsChecked ? lblBSSID.Text : "", lblPin.Text, lblDisplayName.Text, true, "", "", "");
                        }
                        else
                        {
                            IsConnectionChanged = await disp.ConfigureWiFi(lblSSID.Text, lblWiFiPwd.Text, chkBSSID.IsChecked ? lblBSSID.Text : "", lblPin.Text, lblDisplayName.Text, false, lblIPAddress.Text, lblSubnet.Text, lblGateway.Text);
                        }
                    }
                    catch (Exception ex)
                    {
                        AnalyticsService.Report(ex);
                    }
                    if (!IsConnectionChanged)
                    {
                        await DisplayAlert("Failed", "Failed to connect display '" + disp.Name.Trim() + "' to WiFi " + lblSSID.Text, "OK");
                        errors++;
                    }
                    else
                    {
                        // In static mode the entered address becomes the display's IP; in DHCP
                        // mode the IP is cleared.
                        disp.IP = dhcpEnabled.IsToggled ? "" : lblIPAddress.Text;
                        int? pin = null;
                        if (!string.IsNullOrEmpty(lblPin.Text))
                        {
                            disp.Pin = lblPin.Text;
                            // "0042" parses to 42; if parsing fails, i is 0, so pin is passed as 0
                            // rather than null.
                            Int32.TryParse(disp.Pin, out int i);
                            pin = i;
                        }

                        //if mac and IP are blank means not found
                        if (string.IsNullOrEmpty(disp.MAC) && string.IsNullOrEmpty(disp.IP))
                        {
                            // In DHCP mode the IP was just cleared, so a display with no MAC
                            // always takes this branch and is removed.
                            App.Me.TH.DeleteDisplay(disp);
                        }
                        else
                        {
                            await App.Me.TH.AddorUpdateDisplay(disp, null, pin);
                        }
                        await DisplayAlert("Saved", "Connected display '" + disp.Name.Trim() + "' to WiFi " + lblSSID.Text, "OK");
                    }
                }
                // Failure and success alerts above are shown while the loading dialog is still up;
                // the dialog is dismissed only after every display is processed.
                Config.DismissLoadingDialog();
                if (errors > 0)
                {
                    ConnectBtn.IsVisible = true;
                }
                else
                {
                    await Shell.Current.GoToAsync("..");
                }
            }
            catch (Exception ex)
            {
                // Catches errors outside the per-display try, such as a failing alert or
                // navigation, and restores the dialog and button state.
                AnalyticsService.Report(ex);
                Config.DismissLoadingDialog();
                ConnectBtn.IsVisible = true;
            }
        }
        private void dhcpSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            // A toggled-on switch means DHCP, so the static address fields are hidden.
            if (e.Value)
            {
                DHCP_to_static.IsVisible = false;
            }
            else
            {
                DHCP_to_static.IsVisible = true;
            }
        }
        private async void SetSSID_Tapped(object sender, EventArgs e)
        {
            string newvalue = await Config.DisplayPromptMainPageAlpha("Set WiFi Name (SSID)", "", "Set", "Cancel", lblSSID.Text, -1);
            // An empty result, from Cancel or a blank entry, keeps the old value, so these prompts
            // can never clear a field.
            if (string.IsNullOrEmpty(newvalue)) { return; }
            lblSSID.Text = newvalue;
        }
        private async void SetPassword_Tapped(object sender, EventArgs e)
        {
            string newvalue = await Config.DisplayPromptMainPageAlpha("Set WiFi Password", "", "Set", "Cancel", lblWiFiPwd.Text, -1);
            if (string.IsNullOrEmpty(newvalue)) { return; }
            lblWiFiPwd.Text = newvalue;
        }
        private async void SetBSSID_Tapped(object sender, EventArgs e)
        {
            // A length limit of 17 fits six two-character pairs plus five colons, as in
            // AA:BB:CC:DD:EE:FF.
            string newvalue = await Config.DisplayPromptMainPageAlpha("Set BSSID (Lock to Access Point)", "Format: AA:BB:CC:DD:EE:FF", "Set", "Cancel", lblBSSID.Text, 17);
            if (string.IsNullOrEmpty(newvalue)) { return; }
            lblBSSID.Text = newvalue;
            // Ticking the checkbox makes the entered BSSID take effect on the next connect.
            chkBSSID.IsChecked = true;
        }
        private async void SetDisplayName_Tapped(object sender, EventArgs e)
        {
            string newvalue = await Config.DisplayPromptMainPageAlpha("Set Display Name", "", "Set", "Cancel", lblDisplayName.Text, 15);
            if (string.IsNullOrEmpty(newvalue)) { return; }
            lblDisplayName.Text = newvalue;
        }
        private async void SetPin_Tapped(object sender, EventArgs e)
        {
            string newValue = await Config.DisplayPromptMainPageNumeric("Set Pin Number", "Range 0-9999", "Set", "Cancel", lblPin.Text, 4);
            if (string.IsNullOrEmpty(newValue)) { return; }
            // Only digits are allowed, so signs, spaces and decimal points are rejected before
            // parsing.
            if (!Regex.IsMatch(newValue, "^[0-9]*$"))
            {
                await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Set Pin Error", "Pin must be in format '0000'", "OK");
                return;
            }
            Int32.TryParse(newValue, out int i);
            // Rejects any parsed value outside 0 to 9999.
            if (i < 0 || i > 9999)
            {
                await Config.DisplayAlertMainPage_Task("Error", "Pin must be between 0-9999", "OK");
                return;
            }
            // Pads to four digits, so "7" is shown as "0007".
            lblPin.Text = i.ToString("D4");
        }
        private async void SetIP_Tapped(object sender, EventArgs e)
        {
            string newValue = await Config.DisplayPromptMainPageNumeric("Set IP Address", "eg 192.168.0.100", "Set", "Cancel", lblIPAddress.Text, 15);
            if (string.IsNullOrEmpty(newValue)) { return; }
            if (!IPAddress.TryParse(newValue, out _))
            {
                await Config.DisplayAlertMainPage_Task("Error", "Format should be 192.168.100.100", "OK");
                return;
            }
            lblIPAddress.Text = newValue;
        }
        private async void SetSubnet_Tapped(object sender, EventArgs e)
        {
            string newValue = await Config.DisplayPromptMainPageNumeric("Set Subnet Mask", "eg 255.255.255.0", "Set", "Cancel", lblSubnet.Text, 15);
            if (string.IsNullOrEmpty(newValue)) { return; }
            // Uses the same address parse as the IP field, so a mask is only checked for address
            // form, not for being a valid mask.
            if (!IPAddress.TryParse(newValue, out _))
            {
                await Config.DisplayAlertMainPage_Task("Error", "Format should be 255.255.255.0", "OK");
                return;
            }
            lblSubnet.Text = newValue;
        }
        private async void SetGateway_Tapped(object sender, EventArgs e)
        {
            string newValue = await Config.DisplayPromptMainPageNumeric("Set Gateway", "eg 192.168.0.1", "Set", "Cancel", lblGateway.Text, 15);
            if (string.IsNullOrEmpty(newValue)) { return; }
            // Uses the same address parse as the IP field; the gateway is not checked against the
            // IP or subnet.
            if (!IPAddress.TryParse(newValue, out _))
            {
                await Config.DisplayAlertMainPage_Task("Error", "Format should be 192.168.0.1", "OK");
                return;
            }
            lblGateway.Text = newValue;
        }
    }

}
