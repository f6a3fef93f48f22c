/*
 * Scans the Wi-Fi networks seen by the target display and lists them so the user can pick one. On
 * appearing, the page binds the list view to the shared collection and runs Scan. Scan makes sure
 * the display's model and version are known, gets a result count (starting and polling a new scan
 * on firmware 301 or lower), then fetches and parses each result into the collection. The
 * collection is then replaced by a copy sorted by signal strength and rebound. Selecting an entry
 * navigates back with the network's SSID and BSSID as query parameters.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Valmezo.Models;
using Xamarin.Forms;
using System.Collections.ObjectModel;
using System.Linq;

namespace D6500.Pages
{
    public partial class WiFiScan : ContentPage
    {
        /// <summary>
        /// Bound to the list view, but Scan replaces it with a sorted copy, so code must use the
        /// current reference rather than one captured earlier.
        /// </summary>
        private ObservableCollection<WiFiNetworkModel> WifiNetworkList = new ObservableCollection<WiFiNetworkModel>();

        public WiFiScan()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Binding comes before the scan so results show as they are added, and a new scan runs
        /// each time the page appears.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            SetBinding();

            await Scan();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Detaching the source here pairs with SetBinding in OnAppearing, which reattaches it
            // when the page returns.
            lstVw_WifiNetworks.ItemsSource = null;
        }

        private void SetBinding()
        {
            lstVw_WifiNetworks.ItemsSource = WifiNetworkList;
        }

        private async Task Scan()
        {
            Display TD = pgDisplayList.TargetDisplay;

            try
            {
                // Get model and version information
                if (string.IsNullOrEmpty(TD.ProdModel))
                {
                    // Model and version are fetched only when not yet known, and the firmware
                    // check below depends on them.
                    if (!await TD.GetProdModelVersion(Display.MessagePriority.Standard))
                    {
                        await DisplayAlert("Alert", "Display did not respond", "OK");
                        return;
                    }
                }

                int NumbOfAvailableNetworks;
                // On firmware 301 or lower, the display is told to scan when it reports no results
                // and is then polled; newer firmware only has its current count read.
                if (TD.Firmware <= 301)
                {
                    NumbOfAvailableNetworks = await TD.GetScanResultCount();
                    // The code treats a count of -999 as a rejected pin and stops before any scan.
                    if (NumbOfAvailableNetworks == -999)
                    {
                        await DisplayAlert("Alert", "Invalid Pin for display " + TD.IP, "OK");
                        return;
                    }

                    if (NumbOfAvailableNetworks <= 0)
                    {
                        Valmezo.Helpers.Config.ShowToast("Scanning Wifi Networks", false);
                        await TD.ScanWifiNetworks();
                    }

                    NumbOfAvailableNetworks = await TD.GetScanResultCount();
                    // Nine retries at two seconds each wait up to about 18 seconds for a
                    // non-negative count, and a count still negative then leads to the "No WiFi
                    // networks found" alert.
                    int Tries = 9;
                    while (NumbOfAvailableNetworks < 0 && Tries > 0)
                    {
                        Valmezo.Helpers.Config.ShowToast("Waiting for scan results", false);
                        await Task.Delay(2000);
                        NumbOfAvailableNetworks = await TD.GetScanResultCount();
                        Tries--;
                    }
                }
                else
                {
                    NumbOfAvailableNetworks = await TD.GetScanResultCount();
                    if (NumbOfAvailableNetworks == -999)
                    {
                        await DisplayAlert("Alert", "Invalid Pin for display " + TD.IP, "OK");
                        return;
                    }
                }

                if (NumbOfAvailableNetworks < 1)
                {
                    await DisplayAlert("Alert", "No WiFi networks found", "OK");
                    return;
                }

                lblAwnTitle.Text = "Available WiFi Networks (" + NumbOfAvailableNetworks.ToString() + ")";
                Frmlistdata.IsVisible = true;

                if (WifiNetworkList == null) return;

                WifiNetworkList?.Clear();

                // Each index is fetched separately, so a failure on one entry is logged by the
                // inner catch and the loop moves on to the next.
                for (int i = 0; i < NumbOfAvailableNetworks; i++)
                {

                    try
                    {
                        // Get network from display and then create network info object
                        // A string   array which contains ssid, bssid, signal, network type
                        //            , channel and encryption types
                        string result = await TD.GetScanResult(i);
                        if (string.IsNullOrEmpty(result)) continue;

                        WiFiNetworkModel ntwk;
                        // Fields are comma separated; for example "Net,b,-55,1,6,2" gives name
                        // "Net", signal -55, channel "6" and enum values 1 and 2. A non-numeric
                        // signal or type field makes Convert.ToInt32 throw, and that entry is
                        // skipped.
                        string[] rslt = result.Trim().Split(',');
                        if (rslt.Length >= 6)
                        {
                            ntwk = new WiFiNetworkModel
                            {
                                network_name = rslt[0],
                                BSSID = rslt[1],
                                signal_strength = Convert.ToInt32(rslt[2]),
                                Network_Type = (Valmezo.Enumeration.Enumerations.NetworkType)Convert.ToInt32(rslt[3]),
                                Channel = rslt[4],
                                Encryption_Type = (Valmezo.Enumeration.Enumerations.EncryptType)Convert.ToInt32(rslt[5])
                            };
                        }
                        // If problem getting available networks, add an empty one (it will not be added to the list)
                        else
                        {
                            ntwk = new WiFiNetworkModel { network_name = "" };
                        }

                        // Names containing "0x" or "x0" are skipped outright and never reach the
                        // list.
                        if (ntwk.network_name.Contains("0x"))
                        {
                            ntwk.network_name = "<hidden>";
                            continue;
                        } else if (ntwk.network_name.Contains("x0"))
                        {
                            ntwk.network_name = "<hidden>";
                            continue;
                        }


                        if (WifiNetworkList == null) return;
                        // Empty names, including those from results with fewer than six fields,
                        // and names containing "?" are logged instead of listed.
                        if (!string.IsNullOrEmpty(ntwk.network_name) && !ntwk.network_name.Contains("?"))
                        {
                            WifiNetworkList.Add(ntwk);
                            // The title updates for each added entry, so it ends up counting valid
                            // networks rather than the raw count shown earlier.
                            lblAwnTitle.Text = "Available WiFi Networks (" + WifiNetworkList.Count.ToString() + ")";
                        } else
                        {
                            Console.WriteLine(String.Format("Invalid scan result {0}", i));
                            Console.WriteLine(ntwk.network_name);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Network No. [" + i.ToString() + "] Error");
                        Console.WriteLine(ex.Message + "***" + ex.StackTrace);
                    }

                }


                if (WifiNetworkList == null) return;

                // Sort Wifi Network List with descending
                WifiNetworkList = new ObservableCollection<WiFiNetworkModel>(WifiNetworkList.OrderByDescending(i => i.signal_strength));

                // Because the sort builds a new collection, the list view must be rebound to it;
                // the order is descending, so a signal of -40 lists before -70.
                lstVw_WifiNetworks.ItemsSource = WifiNetworkList;
                lblAwnTitle.Text = "Available WiFi Networks (" + WifiNetworkList.Count.ToString() + ")";
            }
            catch (Exception ex)
            {

                // Errors outside the per-entry handling, such as failed display calls, are
                // reported to analytics, and the page keeps whatever it has already shown.
                Valmezo.Services.AnalyticsService.Report(ex);

            }
        }

        private async void lstVw_Devices_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            try
            {
                ListView listView = sender as ListView;
                if (listView == null) return;
                if (listView.SelectedItem == null) return;

                WiFiNetworkModel selectedItem = listView.SelectedItem as WiFiNetworkModel;
                if (selectedItem == null) return;

                // ".." navigates one level back, passing the name and BSSID escaped for a query
                // string; a null BSSID is sent as an empty value.
                await Shell.Current.GoToAsync($"..?SSID={Uri.EscapeDataString(selectedItem.network_name)}&BSSID={Uri.EscapeDataString(selectedItem.BSSID ?? "")}");

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }



    }
}
