using System;
using System.Linq;
using Xamarin.Forms;
using D6500.Helper;
using Microsoft.AppCenter.Analytics;
using Xamarin.Essentials;
namespace D6500.Pages
{
    [QueryProperty("SSID", "SSID")]
    [QueryProperty("BSSID", "BSSID")]
    public partial class WiFiConfiguration :  ContentPage
    {
        
        public WiFiConfiguration()
        {
            InitializeComponent();
        }

        public async void Browse_Tapped(object sender, EventArgs args)
        {
            if (WiFiScan.chosen_SSID == "")
            {
                Analytics.TrackEvent("Wifi_Scan_no_ssid_chosen");
                MessageTools.ShortMessageToUser("First select a WIFI network from the list");
            }
            else
            {
                Analytics.TrackEvent("Wifi_Scan_from_Settings");
                await Shell.Current.GoToAsync("//BluetoothClient/WifiMoreInformation?PreviousPage=WiFiConfigSSID",true);
            }
          
        }
  
        public void SetSSID_Tapped(object sender, EventArgs args)
        {
            setNameFlag = true;
            lblSSID.Text = "";
            MessageTools.InputDialog("Set SSID", "Enter your wireless network name", "OK", "Cancel", "WiFiConfiguration_WifiSSID_200_Width");
        }
        public void SetBSSID_Tapped(object sender, EventArgs args)
        {
            setBSSIDFlag = true;
            lblBSSID.Text = "";
            
            MessageTools.InputDialog("Set BSSID", "Enter your wireless network BSSID", "OK", "Cancel", "WiFiConfiguration_BSSID_400_Width");
        }

        public void dhcpSwitch_Toggled(object sender, EventArgs args)
        {
            //DHCP switch has been toggled
            //If DHCP is selected options to enter a static IP, Subnet Mask and Gateway must be hidden

            Analytics.TrackEvent("Wifi DHCP Toggled");
            ToggleStaticIPSettings();
       
        }
        public void SetDisplayName_Tapped(object sender, EventArgs args)
        {
            Analytics.TrackEvent("Wifi set Display Name");
            setDisplayNameFlag = true;
            MessageTools.InputDialog("Set Display Name", "Enter a new Display Name (SSID)", "OK", "Cancel", "WiFiConfiguration_DisplayName_200_Width");
        }


        public void SetPin_Tapped(object sender, EventArgs args)
        {
            Analytics.TrackEvent("Wifi set Pin");
            setPinFlag = true;
            MessageTools.InputDialog("Set PIN Number", "Enter a new PIN Number", "OK", "Cancel", "MainMenu_Pin_150_Width");
        }
        public void SetIP_Tapped(object sender, EventArgs args)
        {
            Analytics.TrackEvent("Wifi set IP");
            setIPFlag = true;
            MessageTools.InputDialog("Set IP Address", "Enter a new IP Address", "OK", "Cancel", "WiFiConfiguration_Ip_150_Width");
        }
        public void SetSubnet_Tapped(object sender, EventArgs args)
        {
            Analytics.TrackEvent("Wifi set Subnet");
            setSubnetFlag = true;
            MessageTools.InputDialog("Set IP Address", "Enter a new Subnet Mask", "OK", "Cancel", "WiFiConfiguration_Subnet_150_Width");
        }
        public void SetGateway_Tapped(object sender, EventArgs args)
        {
            Analytics.TrackEvent("Wifi set Gateway");
            setGatewayFlag = true;
            MessageTools.InputDialog("Set IP Address", "Enter a new Gateway", "OK", "Cancel", "WiFiConfiguration_Gateway_150_Width");
        }



        public void Wifi_Connect_Tapped(object sender, EventArgs args)
        {
            Analytics.TrackEvent("Wifi Connect Tapped");

            if(MessageTools.CheckNetworkConnectionQuiet())
            {
                if(DeviceInfo.Platform == DevicePlatform.iOS)
                {
                    if (Preferences.Get("DetailWiFi_Name", "") == "ATM-3-GO-Link-4B670E")
                    {
                        //redirect to wifimore
                        Application.Current.MainPage.DisplayAlert("Status", "Default to WiFimore Page", "OK");
                        Analytics.TrackEvent("Wifi Connect_Tapped_To_WifiMore");
                        Shell.Current.GoToAsync("//BluetoothClient/WifiMoreInformation?PreviousPage=WiFiConfigSSID");
                    }
                    else
                    {
                        Application.Current.MainPage.DisplayAlert("Status", "You will be redirected to apple WiFi to connect", "OK");
                        Analytics.TrackEvent("Wifi Connect_Tapped_iOS_redirect");
                        MessagingCenter.Send<Settings>(new Settings(), "LaunchAppleWifiConfiguration");
                    }
                }
                else 
                {
                    Application.Current.MainPage.DisplayAlert("Status", "Default to WiFimore Page", "OK");
                    Analytics.TrackEvent("Wifi Connect_Tapped_To_WifiMore");
                    Shell.Current.GoToAsync("//BluetoothClient/WifiMoreInformation?PreviousPage=WiFiConfigSSID");
                }
                
            }
            
        }



    }
}
