using Valmezo;
using Valmezo.CustomControls;
using Valmezo.DataSource;
using Valmezo.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.CommunityToolkit.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace D6500.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class pgDisplayList : ContentPage
    {
        string DataPath;

        System.Timers.Timer Timer;

        DataSourceManager DataSourceManager;

        cMethods clsMethods;

        pgDisplayCapture NewDisplayPage;

        Button BtnManuallyAddDisp;

        ListView lstVw_DisplayList;

        Grid SL_ScanProgress;

        ProgressBar pb_ProgressBar1;

        Grid grdbtn_ScanTCP;

        ProgressBar pb_ProgressBar2;

        Button btn_CancelScan;

        Frame fmeMenuOpt;

        Button btnSDM;

        #region Setup

        public pgDisplayList()
        {
            InitializeComponent();
        }

        private static T AppResource<T>(string key)
        {
            return (T)Application.Current.Resources[key];
        }

        private void InitializeComponent()
        {
            Style lineEntries = new Style(typeof(Label));
            lineEntries.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = Device.GetNamedSize(NamedSize.Medium, typeof(Label)) });
            lineEntries.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });

            Resources = new ResourceDictionary();
            Resources.Add("LineEntries", lineEntries);

            Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SetUseSafeArea(this, true);

            Color accentDark = AppResource<Color>("accent_dark");
            Color accentLight = AppResource<Color>("accent_light");
            Color neutral200 = AppResource<Color>("neutral_200");
            Color redDelete = AppResource<Color>("RedDelete_ClearAll");
            Color greenDark = AppResource<Color>("green_dark");

            //Top buttons
            BtnManuallyAddDisp = new Button { Style = AppResource<Style>("StyleBtnPlusSmall") };
            BtnManuallyAddDisp.Clicked += Add_Tapped;

            Button btnSearch = new Button
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                Style = AppResource<Style>("StyleBtnSearchSmall")
            };
            btnSearch.Clicked += Search_Tapped;

            StackLayout topBar = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Margin = new Thickness(5, 5, 5, 1),
                HeightRequest = 42
            };
            topBar.Children.Add(BtnManuallyAddDisp);
            topBar.Children.Add(btnSearch);
            Grid.SetRow(topBar, 0);

            //Display list
            Label lblName = new Label { Text = "NAME", Style = lineEntries };
            lblName.SetAppThemeColor(Label.TextColorProperty, accentLight, accentDark);
            Grid.SetColumn(lblName, 0);

            Label lblIP = new Label { Text = "IP", Style = lineEntries };
            lblIP.SetAppThemeColor(Label.TextColorProperty, accentLight, accentDark);
            Grid.SetColumn(lblIP, 1);

            Grid listHeader = new Grid { Padding = new Thickness(3, 2) };
            listHeader.SetAppThemeColor(VisualElement.BackgroundColorProperty, accentDark, neutral200);
            listHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            listHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            listHeader.Children.Add(lblName);
            listHeader.Children.Add(lblIP);

            lstVw_DisplayList = new ListView
            {
                HasUnevenRows = true,
                HorizontalOptions = LayoutOptions.Fill,
                SeparatorVisibility = SeparatorVisibility.None,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Header = listHeader,
                ItemTemplate = new DataTemplate(LoadDataTemplate)
            };
            lstVw_DisplayList.SetAppThemeColor(VisualElement.BackgroundColorProperty, accentLight, accentDark);
            lstVw_DisplayList.ItemSelected += lstVw_DisplayList_ItemSelected;

            Button btnAllDisplays = new Button
            {
                BackgroundColor = redDelete,
                Text = "ALL DISPLAYS",
                TextColor = accentLight
            };
            btnAllDisplays.Clicked += AllDisplay_Click;

            StackLayout listStack = new StackLayout { Spacing = 0 };
            listStack.Children.Add(lstVw_DisplayList);
            listStack.Children.Add(btnAllDisplays);

            Frame listFrame = new Frame
            {
                Padding = new Thickness(1),
                HasShadow = false,
                Content = listStack
            };
            listFrame.SetAppThemeColor(VisualElement.BackgroundColorProperty, accentDark, neutral200);
            Grid.SetRow(listFrame, 1);

            //Scan progress
            SL_ScanProgress = new Grid
            {
                IsVisible = false,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = 40 },
                    new ColumnDefinition { Width = 10 },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = 10 },
                    new ColumnDefinition { Width = 100 }
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = 25 },
                    new RowDefinition { Height = 25 }
                }
            };
            SL_ScanProgress.SetAppThemeColor(VisualElement.BackgroundColorProperty, accentLight, AppResource<Color>("neutral_600"));
            Grid.SetRow(SL_ScanProgress, 0);

            Label lblUDP = new Label
            {
                BackgroundColor = greenDark,
                HorizontalTextAlignment = TextAlignment.Center,
                Text = "UDP",
                TextColor = accentLight,
                VerticalTextAlignment = TextAlignment.Center
            };
            Grid.SetColumn(lblUDP, 0);
            Grid.SetRow(lblUDP, 0);
            SL_ScanProgress.Children.Add(lblUDP);

            pb_ProgressBar1 = new ProgressBar
            {
                ProgressColor = greenDark,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(pb_ProgressBar1, 2);
            Grid.SetRow(pb_ProgressBar1, 0);
            SL_ScanProgress.Children.Add(pb_ProgressBar1);

            grdbtn_ScanTCP = new Grid { BackgroundColor = redDelete };
            Grid.SetColumn(grdbtn_ScanTCP, 0);
            Grid.SetRow(grdbtn_ScanTCP, 1);
            TapGestureRecognizer scanTap = new TapGestureRecognizer();
            scanTap.Tapped += btn_ScanTCP_Clicked;
            grdbtn_ScanTCP.GestureRecognizers.Add(scanTap);

            Label lblTCP = new Label
            {
                HorizontalTextAlignment = TextAlignment.Center,
                Text = "TCP",
                TextColor = accentLight,
                VerticalTextAlignment = TextAlignment.Center
            };
            grdbtn_ScanTCP.Children.Add(lblTCP);
            SL_ScanProgress.Children.Add(grdbtn_ScanTCP);

            pb_ProgressBar2 = new ProgressBar
            {
                Progress = 0,
                ProgressColor = greenDark,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(pb_ProgressBar2, 2);
            Grid.SetRow(pb_ProgressBar2, 1);
            SL_ScanProgress.Children.Add(pb_ProgressBar2);

            btn_CancelScan = new Button
            {
                BackgroundColor = AppResource<Color>("neutral_100"),
                Text = "Stop Scan",
                TextColor = accentDark,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            btn_CancelScan.Clicked += btn_CancelScan_Clicked;
            Grid.SetColumn(btn_CancelScan, 4);
            Grid.SetRow(btn_CancelScan, 0);
            Grid.SetRowSpan(btn_CancelScan, 2);
            SL_ScanProgress.Children.Add(btn_CancelScan);

            //Menu options
            btnSDM = new Button
            {
                BackgroundColor = AppResource<Color>("orange_light"),
                Text = "SINGLE DISPLAY MODE",
                TextColor = accentLight
            };
            btnSDM.Clicked += BtnSingleDisplay_Click;

            Button btnSettings = new Button
            {
                BackgroundColor = AppResource<Color>("blue_light"),
                Text = "SETTINGS",
                TextColor = accentLight
            };
            btnSettings.Clicked += BtnSettings_Click;

            Button btnDelete = new Button
            {
                BackgroundColor = redDelete,
                Text = "DELETE",
                TextColor = accentLight
            };
            btnDelete.Clicked += BtnDeleteDisplay_Click;

            Button btnCancel = new Button
            {
                BackgroundColor = AppResource<Color>("gray_light"),
                Text = "CANCEL",
                TextColor = accentLight
            };
            btnCancel.Clicked += BtnCancel_Click;

            StackLayout menuStack = new StackLayout { Spacing = 3 };
            menuStack.Children.Add(btnSDM);
            menuStack.Children.Add(btnSettings);
            menuStack.Children.Add(btnDelete);
            menuStack.Children.Add(btnCancel);

            fmeMenuOpt = new Frame
            {
                HorizontalOptions = LayoutOptions.Center,
                IsVisible = false,
                Padding = new Thickness(3),
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 200,
                Content = menuStack
            };
            fmeMenuOpt.SetAppThemeColor(VisualElement.BackgroundColorProperty, accentDark, accentLight);
            Grid.SetRow(fmeMenuOpt, 0);
            Grid.SetRowSpan(fmeMenuOpt, 2);

            //Page layout
            Grid contentGrid = new Grid
            {
                Padding = new Thickness(2),
                RowSpacing = 5,
                RowDefinitions =
                {
                    new RowDefinition { Height = 48 },
                    new RowDefinition { Height = GridLength.Star }
                }
            };
            contentGrid.Children.Add(topBar);
            contentGrid.Children.Add(listFrame);
            contentGrid.Children.Add(SL_ScanProgress);
            contentGrid.Children.Add(fmeMenuOpt);

            Grid bodyGrid = new Grid();
            Grid.SetRow(bodyGrid, 1);
            bodyGrid.Children.Add(contentGrid);

            MenuHeaderBar headerBar = new MenuHeaderBar();
            Grid.SetRow(headerBar, 0);

            Grid pageGrid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star }
                }
            };
            pageGrid.Children.Add(headerBar);
            pageGrid.Children.Add(bodyGrid);

            Content = pageGrid;
        }

        #endregion

        #region Early Functions
        protected async override void OnAppearing()
        {
            base.OnAppearing();

            DisplayList();

        }
        #endregion

        #region GUI Methods
        private async void DisplayList()
        {
            lstVw_DisplayList.ItemsSource = null;

            List<Disp> Disps = DataSourceManager.Data_GetDisp_NotManual();
            
            Disps = Disps.OrderBy(x => x.DeviceType).ToList();

            lstVw_DisplayList.ItemsSource = Disps;

        }

        #endregion

        #region Other Events
        /// <summary>
        /// Event handler that starts when something was selected from a list.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void lstVw_DisplayList_ItemSelected(Object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null)
            {
                return;
            }
            else
            {
                try
                {
                    string IPAddress = (e.SelectedItem as Disp).IP;

                    DataSourceManager.RpmMan.ShowRPMGrid = 0;

                    Navigation.PushModalAsync(new pgDisplayCapture(IPAddress));

                    ((ListView)sender).SelectedItem = null;
                }
                catch (Exception Ex)
                {
                    DataSourceManager.ErrorHandling.Log_File("8117", "pgDisplayList.lstVw_DisplayList_ItemSelected", Ex);
                }
            }
        }

        /// <summary>
        /// Event handler that shows or hides the TCP scan button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void Search_Tapped(Object sender, EventArgs e)
        {
            if (grdbtn_ScanTCP.IsVisible == true)
            {
                grdbtn_ScanTCP.IsVisible = false;
            }
            else
            {
                grdbtn_ScanTCP.IsVisible = true;
            }
        }

        private async void Add_Tapped(Object sender, EventArgs e)
        {
            try
            {
                string Response = await DisplayPromptAsync("ADD pi-rPro Display", "What is the IP of the Display?", "YES", "Cancel", "192.168.1.xxx", 15, Keyboard.Numeric);

                if (Response != null)
                {//Valid IP Address
                    string[] MachineType = new[] { "rPro", "Pirates" };

                    string inputMachineType = await DisplayActionSheet("What Display Type?", "Cancel", null, MachineType);

                    Disp NewDisp = new Disp();

                    NewDisp.IP = Response;
                    NewDisp.DeviceType = inputMachineType + " Display";
                    NewDisp.ManualEntry = 1;

                    clsMethods.Display_Manual_Add_New(NewDisp);

                    //Refresh Screen
                    DisplayList();
                }
                else
                {//Cancel
                    return;
                }
            }
            catch (Exception Ex)
            {
                DataSourceManager.ErrorHandling.Log_File("ADD pi-rPro Display", "pgDisplayCapture.Add_Tapped", Ex);
            }
        }

        private async void AllDisplay_Click(Object sender, EventArgs e)
        {
            var rProDisplayAction = "Share EVERY Display Screenshots with Everyone?";

            bool result = await DisplayAlert("Screenshot Selection", rProDisplayAction, "Yes", "No");

            if (result == true)
            {
                try
                {
                    await DataSourceManager.RpmMsgMan.ShareEvery_rDisplayAsync();
                }
                catch (Exception Ex)
                {
                    DataSourceManager.ErrorHandling.Log_File("8119", "ShareDisplays_Click", Ex);
                }
            }
        }

        private async void BtnSingleDisplay_Click(Object sender, EventArgs e)
        {
            var action = "Connect to rPro Display Mode?";

            bool result = await DisplayAlert("Display Selection", action, "Yes", "No");

            if (result == true)
            {
                try
                {
                    var CurWiFiName = DataSourceManager.RpmMan.GetCurrentWifiName();

                    if (CurWiFiName == "MFGTAB-1")
                    {//Connect to the MFGTab Wifi
                        await DataSourceManager.Logging_File("Same Wifi");

                        var IP = clsMethods.GetMFGDEPTIP();

                        Display_RDMessage display_ClkMessage = new Display_RDMessage
                        {
                            CellList = new List<string>(), //CellList
                            StationList = new List<string>(), //StationList

                            TotalTime = 0, //TotalTime

                            System = 'N', //System
                            Style = "Main", //Style

                            Option = "NormalDisplay"

                        };

                        display_ClkMessage.StationList.Add("Madison");

                        //Display Specific
                        display_ClkMessage.Option = "displayMessage";
                        display_ClkMessage.Cell = "6";
                        display_ClkMessage.User = "Test";
                        display_ClkMessage.Date = DateTime.Now;
                        display_ClkMessage.Time = 2500; //This is in miliseconds

                        string ClkMessageStr = DataConversions.SerializeToJson(display_ClkMessage);

                        await DataSourceManager.WebSocketMan.SendMessageAsync(ClkMessageStr);
                    }
                    else if (CurWiFiName == "S10")
                    {
                        await DataSourceManager.Logging_File("Same Wifi");
                    }
                    else
                    {
                        //Connect to Wifi
                        if (CurWiFiName != "ModDesign")
                        {
                            System.Diagnostics.Debug.WriteLine("Test1 " + DataSourceManager.WifiScannerMan.IsWifiConnected);
                            
                            var wifiRpt = await DataSourceManager.WifiScannerMan.ConnectToWifi_MACOS("MFGTAB-1", "<wifi-password>");

                            await DataSourceManager.Logging_File(wifiRpt);
                        }
                    }
                }
                catch (Exception Ex)
                {
                    DataSourceManager.ErrorHandling.Log_File("8120", "pgDisplayList.Sync_Tapped", Ex);
                }
            }
        }

        /// <summary>
        /// Event handler that opens the settings popup
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void BtnSettings_Click(Object sender, EventArgs e)
        {
            clsMethods.Popup_Settings();
        }

        private async void BtnDeleteDisplay_Click(Object sender, EventArgs e)
        {
            clsMethods.Display_Delete_BtnDelete_Clicked();
        }

        private async void BtnCancel_Click(Object sender, EventArgs e)
        {
            if (grdbtn_ScanTCP.IsVisible == true)
            {
                grdbtn_ScanTCP.IsVisible = false;
            }
        }
        #endregion

        #region Search Displays
        private async void btn_ScanTCP_Clicked(object sender, EventArgs e)
        {
            try
            {//User Pushed button to search for Displays

                SemaphoreSlim semaphore = new SemaphoreSlim(2); // Limit to 2 concurrent tasks
                List<Task> tasks = new List<Task>();

                btn_CancelScan.IsVisible = true;

                ip_Update.Clear();

                IpFound.Clear();

                UpdateIPs("Tablet");

                for (int i = 0; i < ip_Update.Count; i++)
                {
                    await semaphore.WaitAsync(); // Wait until a task can run

                    int index = i;

                    tasks.Add(Task.Run(async () =>
                    {
                        try
                        {
                            pb_ProgressBar1.Progress = (double)100 * (index / ip_Update.Count);
                            pb_ProgressBar2.Progress = (double)50 * (index / ip_Update.Count);

                            await IsNodeAvailable(ip_Update[index], index.ToString());
                        }
                        finally
                        {
                            semaphore.Release(); // Release after task completes
                        }
                    }));
                }

                await Task.WhenAll(tasks); // Wait for all tasks to complete

                foreach (string ips in IpFound)
                {
                    if (!IPExists(ips))
                    {
                        string Msg = await clsMethods.Display_Add(ips);
                    }
                }

                DisplayList();

                ip_Update.Clear();

                IpFound.Clear();

                btn_CancelScan.IsVisible = false;

                pb_ProgressBar1.Progress = 0;
                pb_ProgressBar2.Progress = 0;
            }
            catch (Exception Ex)
            {
                await DataSourceManager.Logging_File($"Scan Tapped - {Ex.Message}");

                await this.DisplayToastAsync($"Scan Tapped - {Ex.Message}");
            }
        }

        private async Task<bool> IsNodeAvailable(string newRefINFO, string i)
        {
            // Instantiate a ping object
            SocketTest pingtest = new SocketTest(DataSourceManager);

            if (newRefINFO != null)
            {//Update Found

                if (newRefINFO != "0.0.0.0")
                {
                    System.Diagnostics.Debug.WriteLine($"NodeAvail Pi: {newRefINFO} {i} {ip_Update.Count}");

                    if (await pingtest.IsDeviceOnNetwork_RPM(newRefINFO))
                    {//Server found
                        System.Diagnostics.Debug.WriteLine($"NodeAvail Found - {newRefINFO} ");

                        await ConfirmAddress(newRefINFO);
                    }
                }
            }
            else
            {
                System.Diagnostics.Debug.WriteLine($"IP Node Issue: {newRefINFO}");
            }

            return false;
        }

        private bool IPExists(string IPAdd)
        {
            foreach (Disp dp in DataSourceManager.Data_GetDisp())
            {
                if (dp.IP == IPAdd)
                {
                    return true;
                }
            }

            return false;
        }

        private async Task ConfirmAddress(string newRefINFO)
        {
            await Task.Delay(500);

            lock (IpFound)
            {
                foreach (string foundstring in IpFound)
                {
                    if (foundstring == newRefINFO)
                    {
                        return;
                    }
                }

                if (!IPExists(newRefINFO))
                {
                    IpFound.Add(newRefINFO);
                }
            }
        }

        private void UpdateIPs(string myIPaddress)
        {
            string nwid;
            int ctr;
            string newRefINFO = "";
            string IP4;
            string[] IP2;
            int Byte1;
            int Byte2;
            int Byte3;
            int Byte4;

            IP2 = myIPaddress.Split('.');

            Byte1 = int.Parse(IP2[0]);
            Byte2 = int.Parse(IP2[1]);
            Byte3 = int.Parse(IP2[2]);
            Byte4 = int.Parse(IP2[3]);

            for (ctr = 1; ctr < 255; ctr++)
            {
                //Check if IP Address is needed
                CheckAddress(nwid = Math.Floor((double)Byte1) + "." + Math.Floor((double)Byte2) + "." + Math.Floor((double)Byte3) + "." + ctr, ref newRefINFO);

                ip_Update.Add(nwid);
            }

        }

        private void CheckAddress(string myid, ref string MyIPADD)
        {
            try
            {
                if (!string.IsNullOrEmpty(myid))
                {
                    MyIPADD = myid;
                }
                else
                {
                    MyIPADD = "0.0.0.0";
                }
            }
            catch (Exception Ex)
            {
                DataSourceManager.ErrorHandling.Log_File("8141", "pgDisplayList.CheckAdress", Ex);
            }

            return;
        }

        private async void btn_CancelScan_Clicked(object sender, EventArgs e)
        {
            ip_Update.Clear();

            IpFound.Clear();

            pb_ProgressBar1.Progress = 0;
            pb_ProgressBar2.Progress = 0;

            clsMethods.ClearAll_Clicked();

            btn_CancelScan.IsVisible = false;
        }
        #endregion
    }
}
