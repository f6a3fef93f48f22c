/*
 * Builds this page in code. It lists the displays in HAL.AllDisplays, and lets the user scan for
 * displays over UDP and then optionally TCP, add one by hand, or act on one display or on all
 * active displays through a popup menu. Scans report through the static
 * FindDisplays.ScanProgressUpdate event, which the page hooks on appearing and unhooks on
 * disappearing; each found display goes to App.Me.TH.AddorUpdateDisplay. After every scan or add,
 * the same steps run: load missing info, save to the database, rebuild the list and rebind. A row
 * tap or ALL DISPLAYS sets the static TargetDisplay, DisplayList and
 * MultipleDisplaySetOptionsMode, which the menu handlers then read.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valmezo;
using Valmezo.CustomControls;
using Valmezo.Helpers;
using Valmezo.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace D6500.Pages
{
    public partial class pgDisplayList : ContentPage
    {
        /// <summary>
        /// The display the menu acts on: the tapped row's display, or the first active display
        /// after ALL DISPLAYS. Being static, it outlives the page instance.
        /// </summary>
        public static Display TargetDisplay;
        /// <summary>
        /// True after ALL DISPLAYS and false after a row tap. It turns delete into delete-all,
        /// blocks single display mode, and makes DisplaySettings stop at the first failed read.
        /// </summary>
        public static bool MultipleDisplaySetOptionsMode;
        /// <summary>
        /// Set while a menu action runs, so a second tap on a menu button returns at once. It is
        /// cleared in each handler's finally, by CANCEL and on disappearing.
        /// </summary>
        private bool isClicked;
        /// <summary>
        /// Holds the chosen displays: one for a row tap, all active ones for ALL DISPLAYS. A new
        /// collection is assigned each time rather than clearing the old one.
        /// </summary>
        public static ObservableCollection<Display> DisplayList = new ObservableCollection<Display>();
        /// <summary>
        /// True while a scan-and-refresh sequence runs. It makes Search_Tapped ignore repeat taps
        /// and keeps AutoDismissScan from hiding the scan panel part-way through.
        /// </summary>
        private bool isLoadingData;

        Button BtnManuallyAddDisp;

        ListView lstVw_DisplayList;

        Grid SL_ScanProgress;

        ProgressBar pb_ProgressBar1;

        Grid grdbtn_ScanTCP;

        ProgressBar pb_ProgressBar2;

        Button btn_CancelScan;

        Frame fmeMenuOpt;

        Button btnSDM;

        public pgDisplayList()
        {
            InitializeComponent();
            // This empty collection is replaced by HAL.AllDisplays the first time SetBinding runs
            // from OnAppearing.
            lstVw_DisplayList.ItemsSource = new ObservableCollection<Display>();
        }

        /// <summary>
        /// Casts the application-wide resource stored under the key; a missing key or a value of
        /// another type throws here, during page construction.
        /// </summary>
        private static T AppResource<T>(string key)
        {
            return (T)Application.Current.Resources[key];
        }

        /// <summary>
        /// The scan panel shares grid row 0 with the top buttons, and the menu frame spans both
        /// rows. Both are added after the content they cover, so when made visible they lie over
        /// the buttons and the list.
        /// </summary>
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

        /// <summary>
        /// Makes one list cell with a 3:2 column split that matches the header. Both labels take
        /// their text and colour from the bound Display's Name, IP and EntryColor.
        /// </summary>
        private object LoadDataTemplate()
        {
            // Reads the style added to Resources in InitializeComponent, which the constructor
            // runs before any cell can be built.
            Style lineEntries = (Style)Resources["LineEntries"];

            Label lblName = new Label { HorizontalOptions = LayoutOptions.StartAndExpand, Style = lineEntries };
            lblName.SetBinding(Label.TextProperty, "Name");
            lblName.SetBinding(Label.TextColorProperty, "EntryColor");
            Grid.SetColumn(lblName, 0);

            Label lblIP = new Label { HorizontalOptions = LayoutOptions.StartAndExpand, Style = lineEntries };
            lblIP.SetBinding(Label.TextProperty, "IP");
            lblIP.SetBinding(Label.TextColorProperty, "EntryColor");
            Grid.SetColumn(lblIP, 1);

            Grid row = new Grid { Padding = new Thickness(3, 8) };
            row.SetAppThemeColor(VisualElement.BackgroundColorProperty, AppResource<Color>("accent_light"), AppResource<Color>("accent_dark"));
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            row.Children.Add(lblName);
            row.Children.Add(lblIP);

            return new ViewCell { View = row };
        }

        protected override void OnAppearing()
        {
            // Subscribes before any scan starts so the automatic scan below can drive the progress
            // bars.
            FindDisplays.ScanProgressUpdate += FindDisplays_ScanProgressUpdate;

            // The first SetBinding is called from a worker thread, but it posts its assignment to
            // the main thread. The check and any scan then run on the main thread.
            Task.Run(() =>
            {
                SetBinding();
                Device.BeginInvokeOnMainThread(async () =>
                    {
                        // A full scan and refresh runs only when the list is empty or an entry
                        // lacks an IP; otherwise only polling restarts.
                        if (AD_HasBlankEntries())
                        {    
                            isLoadingData = true;
                            await SearchTappedAsync();
                            await App.Me.TH.LoadMissingInfoActiveDisplays();
                            App.Me.TH.SaveDisplaysToDatabase();
                            await App.Me.TH.RebuildDisplaysList();
                            SetBinding();
                            isLoadingData = false;
                        }
                        else
                        {
                            App.Me.TH.StartPollTimer();
                        }
                    }
                    );
            }
        );
        }

        /// <summary>
        /// Examples: no displays gives true; two displays where one has IP "" gives true; every IP
        /// filled gives false.
        /// </summary>
        private bool AD_HasBlankEntries()
        {
            if (HAL.AllDisplays.Count <= 0)
                return true;

            foreach (Display D in HAL.AllDisplays)
            {
                if (string.IsNullOrEmpty(D.IP))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Polling is stopped and any scan cancelled before the progress event is unhooked. The
        /// warning shows only when the rebuilt active list is empty.
        /// </summary>
        protected override async void OnDisappearing()
        {
            isClicked = false;
            App.Me.TH.StopPollTimer();
            CancelScan();
            FindDisplays.ScanProgressUpdate -= FindDisplays_ScanProgressUpdate;
            await App.Me.TH.RebuildDisplaysList();
            if (HAL.ActiveDisplays.Count <= 0)
            {
                Config.DisplayAlertMainPage("Warning", "No active displays found.  Display updates will fail.");
            }

        }


        /// <summary>
        /// Binds the list directly to HAL.AllDisplays. It is posted to the main thread so callers
        /// on worker threads, such as OnAppearing's Task.Run, can use it.
        /// </summary>
        private void SetBinding()
        {
            Device.BeginInvokeOnMainThread(() =>
                    lstVw_DisplayList.ItemsSource = HAL.AllDisplays);
        }

        protected override bool OnBackButtonPressed()
        {
            return App.Me.OnBackButtonPressed();
        }

        /// <summary>
        /// The add button stays disabled for the whole flow. A null result from ManuallyAddDisplay
        /// skips straight to re-enabling it.
        /// </summary>
        private async void Add_Tapped(object sender, EventArgs e)
        {
            BtnManuallyAddDisp.IsEnabled = false;
            var di = await App.Me.TH.ManuallyAddDisplay();
            if (di != null)
            {
                try
                {
                    Config.ShowLoadingDialog();
                    // If the connection or PIN test fails, the display is not added; the finally
                    // still dismisses the loading dialog, and the button is re-enabled before
                    // returning.
                    if (!await TestConnectionAndPin(di))
                    {
                        BtnManuallyAddDisp.IsEnabled = true;
                        return;
                    }
                }
                finally
                {
                    Config.DismissLoadingDialog();
                }

                await App.Me.TH.AddorUpdateDisplay(di, true);
                await App.Me.TH.LoadMissingInfoActiveDisplays();
                App.Me.TH.SaveDisplaysToDatabase();
                await App.Me.TH.RebuildDisplaysList();
                SetBinding();
            }
            BtnManuallyAddDisp.IsEnabled = true;
        }

        /// <summary>
        /// Loops until the display accepts its PIN. Each pass asks for model and version, checks it
        /// is a target display, then tries SetDevicePin; on a refusal it prompts for a new PIN and
        /// tries again. It returns false when there is no reply, the display is the wrong type, the
        /// prompt is empty, or the input is not numeric.
        /// </summary>
        private async Task<bool> TestConnectionAndPin(Display disp)
        {
            while (true)
            {
                if (!await disp.GetProdModelVersion(Display.MessagePriority.Standard)) // if we don't get a response
                {
                    await Config.DisplayAlertMainPage_Task("Test display connection", "Display did not respond", "Cancel");
                    return false;
                }

                if (!disp.IsTargetDisp())
                {
                    await Config.DisplayAlertMainPage_Task("Test display connection", "Not a D6500 display",
                        "Cancel");
                    return false;
                }

                if (await disp.SetDevicePin(disp.Pin)) // if we are able to set the pin to the model
                {
                    break;
                }

                var stPin = await Config.DisplayPromptMainPageNumeric("Set Pin", "Display responded: incorrect pin or comm error. Please set the pin.",
                    "SET", "CANCEL", "0-9999");
                if (!string.IsNullOrEmpty(stPin))
                {
                    if (int.TryParse(stPin, out int pin))
                    {
                        // D4 pads to at least four digits: an entry of 42 is stored as "0042".
                        disp.Pin = $"{pin:D4}";
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Runs the same sequence OnAppearing uses, guarded by isLoadingData so a repeat tap during
        /// a scan does nothing.
        /// </summary>
        private async void Search_Tapped(object sender, EventArgs e)
        {
            if (isLoadingData) return;
            isLoadingData = true;
            await SearchTappedAsync();
            await App.Me.TH.LoadMissingInfoActiveDisplays();
            App.Me.TH.SaveDisplaysToDatabase();
            await App.Me.TH.RebuildDisplaysList();
            SetBinding();
            isLoadingData = false;
        }

        /// <summary>
        /// Shows the panel, resets both bars and stops polling before the UDP scan. A cancellation
        /// or any other error is only logged, so callers always go on to their refresh steps.
        /// </summary>
        private async Task SearchTappedAsync()
        {
            try
            {
                SL_ScanProgress.IsVisible = true;
                btn_CancelScan.Text = "Stop Scan";
                pb_ProgressBar1.Progress = 0;
                pb_ProgressBar2.Progress = 0;
                App.Me.TH.StopPollTimer();
                await FindDisplays.FindDisplaysUDP();
            }
            catch (OperationCanceledException exception)
            {
                Console.WriteLine(@"Scan cancelled: " + exception.Message);
            }
            catch (Exception e3)
            {
                Console.WriteLine(e3.Message + " *** " + e3.StackTrace);
            }
            finally
            {
                // The TCP grid is disabled while a TCP scan runs. In that case this path neither
                // shows Done nor schedules the dismiss, and leaves both to the TCP path.
                if (grdbtn_ScanTCP.IsEnabled)
                {
                    btn_CancelScan.Text = "Done";
                    AutoDismissScan();
                }
            }
        }

        /// <summary>
        /// Waits 5 seconds on a background thread. It then hides the panel and restarts polling
        /// only if no refresh sequence is running and the TCP grid is enabled again.
        /// </summary>
        private void AutoDismissScan()
        {
            Task.Factory.StartNew(() =>
            {
                Thread.Sleep(5000);
                if (!isLoadingData && grdbtn_ScanTCP.IsEnabled)
                {
                    Device.BeginInvokeOnMainThread(CancelScan);
                    App.Me.TH.StartPollTimer();
                }
            });
        }

        /// <summary>
        /// Unlike a bare CancelScan, which OnDisappearing uses, the Stop/Done button also restarts
        /// polling.
        /// </summary>
        private void btn_CancelScan_Clicked(object sender, EventArgs e)
        {
            CancelScan();
            App.Me.TH.StartPollTimer();
        }

        /// <summary>
        /// Stops any running scan through FindDisplays and hides the panel. It serves the Stop
        /// button, the auto-dismiss and leaving the page.
        /// </summary>
        private void CancelScan()
        {
            FindDisplays.CancelScan();
            SL_ScanProgress.IsVisible = false;
        }

        private async void btn_ScanTCP_Clicked(object sender, EventArgs e)
        {
            // Only taps on the TCP grid are handled. Disabling it marks a TCP scan in progress,
            // which SearchTappedAsync and AutoDismissScan check.
            if (!(sender is Grid gd)) return;
            gd.IsEnabled = false;
            App.Me.TH.StopPollTimer();
            await btn_ScanTCP_Clicked_Async(sender, e);
            await App.Me.TH.LoadMissingInfoActiveDisplays();
            App.Me.TH.SaveDisplaysToDatabase();
            await App.Me.TH.RebuildDisplaysList();
            SetBinding();

            gd.IsEnabled = true;
        }

        /// <summary>
        /// Errors are logged, and the finally always shows Done and schedules the auto-dismiss,
        /// even after a cancellation.
        /// </summary>
        private async Task btn_ScanTCP_Clicked_Async(object sender, EventArgs e)
        {
            try
            {
                btn_CancelScan.Text = "Stop Scan";
                await FindDisplays.FindDisplaysTCP();
            }
            catch (OperationCanceledException exception)
            {
                Console.WriteLine(@"Scan cancelled: " + exception.Message);
            }
            catch (Exception e3)
            {
                GenFunc.WriteConsoleMsg(e3.Message + " *** " + e3.StackTrace);
            }
            finally
            {
                btn_CancelScan.Text = "Done";
                AutoDismissScan();
            }
        }

        /// <summary>
        /// Processes the progress updates and results of a search for display units.
        /// Updates the UDP and TCP progress bars, and adds or updates a display found by the search.
        /// </summary>
        /// <param name="sender">The sending object.</param>
        /// <param name="fde">The Find Displays Event Args.</param>
        private async void FindDisplays_ScanProgressUpdate(object sender, FindDisplaysEventArgs fde)
        {
            // Progress values are posted to the main thread before they touch the bars. Found
            // displays are passed straight to AddorUpdateDisplay; any other event type is ignored.
            switch (fde.Type)
            {
                case FindDisplayTypes.UDP:
                {
                    // Update the progress bar.
                    Device.BeginInvokeOnMainThread(() =>
                        pb_ProgressBar1.Progress = fde.Percent
                    );

                    break;
                }
                case FindDisplayTypes.TCP:
                    // update the second progress bar
                    Device.BeginInvokeOnMainThread(() =>
                            pb_ProgressBar2.Progress = fde.Percent
                    );
                    break;
                case FindDisplayTypes.Display:
                    await App.Me.TH.AddorUpdateDisplay(fde.Disp);
                    break;
            }
        }


        private async void BtnDeleteDisplay_Click(object sender, EventArgs e)
        {
            // If the DisplayList is Empty, abort
            if (TargetDisplay == null || isClicked) return;

            // Hide Animated Frame
            fmeMenuOpt.IsVisible = false;

            // The list was disabled when the menu opened and is re-enabled once an option is
            // taken.
            lstVw_DisplayList.IsEnabled = true;

            isClicked = true;
            try
            {
                // In single mode, it confirms and deletes TargetDisplay, then saves. In all mode,
                // it confirms once, leaves selected-display mode and deletes every display. Either
                // way the list is then rebuilt.
                switch (MultipleDisplaySetOptionsMode)
                {
                    case false:
                    {
                        // Ask the user what they want to do.
                        if (!await Config.Currentpage().DisplayAlert("Confirm", $"Delete display '{TargetDisplay.Name}' ({TargetDisplay.IP})?", "OK",
                                "Cancel")) return;
                        App.Me.TH.DeleteDisplay(TargetDisplay);
                        App.Me.TH.SaveDisplaysToDatabase();
                        break;
                    }
                    // The when clause awaits the prompt: NO returns, and YES falls through to the
                    // next case label. A return here still passes through finally, so isClicked is
                    // reset.
                    case true when
                        !await Config.Currentpage().DisplayAlert("Confirm", "Delete all displays?", "YES", "NO"):
                        return;
                    case true:
                        HAL.IsSelectedDisplayMode = false;
                        App.Me.TH.DeleteAllDisplays();
                        break;
                }

                await App.Me.TH.RebuildDisplaysList();
                SetBinding();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message + " *** " + ex.StackTrace);
            }
            finally
            {
                isClicked = false;
            }
        }

        private async void BtnSingleDisplay_Click(object sender, EventArgs e)
        {
            // If the DisplayList is Empty, abort
            if (TargetDisplay == null || isClicked) return;

            // Hide Animated Frame
            fmeMenuOpt.IsVisible = false;

            lstVw_DisplayList.IsEnabled = true;

            // Single display mode is refused in all-displays mode, where its button is also
            // hidden.
            if (MultipleDisplaySetOptionsMode) return;

            isClicked = true;
            try
            {
                // An inactive display can be switched on here. AddorUpdateDisplay with true
                // followed by a save happens before HAL switches to it and opens the tab chosen by
                // DetermineViewTab.
                if (!TargetDisplay.Active)
                {
                    if (!await Config.DisplayAlertMainPage_Task("Select Error", "Display is not active. Enable it?",
                            "Yes", "No")) return;
                    await App.Me.TH.AddorUpdateDisplay(TargetDisplay, true);
                    App.Me.TH.SaveDisplaysToDatabase();
                }
                HAL.IsSelectedDisplayMode = true;
                HAL.Master_SetDisplay(TargetDisplay);
                await HAL.SelectViewTab(await HAL.DetermineViewTab());
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message + " *** " + ex.StackTrace);
            }
            finally
            {
                isClicked = false;
            }
        }

        private async void BtnSettings_Click(object sender, EventArgs e)
        {
            if (TargetDisplay == null || isClicked) return;

            // Hide Animated Frame
            fmeMenuOpt.IsVisible = false;

            lstVw_DisplayList.IsEnabled = true;
            isClicked = true;
            try
            {
                // The loading dialog is dismissed on both the success path and the catch path, so
                // a failed settings read does not leave it open.
                Config.ShowLoadingDialog();
                await DisplaySettings();
                Config.DismissLoadingDialog();
            }
            catch (Exception e3)
            {
                Console.WriteLine(e3);
                Config.DismissLoadingDialog();
            }
            finally
            {
                isClicked = false;
            }
        }


        private void BtnCancel_Click(object sender, EventArgs e)
        {
            fmeMenuOpt.IsVisible = false;
            lstVw_DisplayList.IsEnabled = true;
            isClicked = false;
        }

        private async Task DisplaySettings()
        {
            // Each of the three reads shows a toast when it fails. In all-displays mode the first
            // failure stops without navigating; in single mode the page still opens settings0 with
            // whatever was read.
            if (!await TargetDisplay.LoadMissingSettings(true))
            {
                Config.ShowToast($"Failed to read settings from {TargetDisplay.IP}");

                if (MultipleDisplaySetOptionsMode)
                {
                    return;
                }
            }

            if (!await TargetDisplay.GetTimerStatus(Display.MessagePriority.Standard))
            {
                Config.ShowToast($"Failed to read settings from {TargetDisplay.IP}");

                if (MultipleDisplaySetOptionsMode)
                {
                    return;
                }
            }

            if (!await TargetDisplay.GetChimeandReloadTimes(Display.MessagePriority.Standard))
            {
                Config.ShowToast($"Failed to read settings from {TargetDisplay.IP}");

                if (MultipleDisplaySetOptionsMode)
                {
                    return;
                }
            }

            //Navigate to settings
            await Shell.Current.GoToAsync("settings0");
        }

        // Select Display From List - NOt used if in All Display Mode
        private void lstVw_DisplayList_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            var lstVw = sender as ListView;
            if (lstVw == null) return;
            if (lstVw.SelectedItem == null) return;
            var selDisp = lstVw.SelectedItem as Display;
            if (selDisp == null) return;

            // Clearing the selection lets the same row be tapped again. The clear raises
            // ItemSelected once more with a null item, which the checks above drop.
            lstVw.SelectedItem = null;

            // Reset the display list
            DisplayList = new ObservableCollection<Display>();
            DisplayList.Add(selDisp);
            TargetDisplay = DisplayList[0];
            MultipleDisplaySetOptionsMode = false;

            // The list stays disabled while the menu is open; CANCEL or any menu option re-enables
            // it.
            lstVw_DisplayList.IsEnabled = false;
            fmeMenuOpt.IsVisible = true;
            btnSDM.IsVisible = true;
        }

        private void AllDisplay_Click(object sender, EventArgs e)
        {
            // DisplayList is replaced before the count check. With no active display it is left
            // empty, while TargetDisplay and the mode keep their old values.
            DisplayList = App.Me.TH.GetActiveDisplaysUnfiltered();
            if (DisplayList.Count < 1)
            {
                Config.ShowToast("At least one display must be active");
                return;
            }

            // The first active display becomes TargetDisplay so the menu handlers' null checks
            // pass; the single display button is hidden in this mode.
            TargetDisplay = DisplayList[0];
            MultipleDisplaySetOptionsMode = true;
            lstVw_DisplayList.IsEnabled = false;
            fmeMenuOpt.IsVisible = true;
            btnSDM.IsVisible = false;
        }
    }
}
