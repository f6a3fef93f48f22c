/*
 * Shows a connection status image and opens the shell flyout menu. On construction it subscribes
 * to App.Me.TH.StatusColorChanged. Each event is marshalled to the main thread and sets the image
 * source for Red, Orange or Green; any other color leaves the image unchanged. Dispose removes the
 * handler, but the finalizer calls Dispose(false), which does nothing, so only an explicit Dispose
 * call removes the subscription.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Valmezo.IDependencyServices;
using D6500;

namespace Valmezo.CustomControls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MenuHeaderBar : ContentView
    {
        // Constructor
        public MenuHeaderBar()
        {
            InitializeComponent();
            // subscribe to different events
            App.Me.TH.StatusColorChanged += TH_StatusColorChanged;
        }

        #region IDisposable Support
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

       void Dispose(bool IsOKtoDisposeManagedResources)
        {
            if (IsOKtoDisposeManagedResources)
            {
                // Managed Resources (no destructor)
                if (App.Me.TH != null) { App.Me.TH.StatusColorChanged -= TH_StatusColorChanged; }
            }
        }

        ~MenuHeaderBar()
        {
            Dispose(false);
        }
        #endregion


        /// <summary>
        /// This handler is async void because it handles an event. Both the outer and the inner try
        /// blocks write exceptions to the console, so none reaches the event publisher or the main
        /// thread.
        /// </summary>
        private async void TH_StatusColorChanged(object sender, StatusColorChangedEventArgs ea)
        {
            try
            {
                await Device.InvokeOnMainThreadAsync(() =>
                {
                    try
                    {
                        switch (ea.Color)
                        {
                            case StatusColorEnum.Red:
                                ConnectionStatusImg.Source = "red_status";
                                break;

                            case StatusColorEnum.Orange:
                                ConnectionStatusImg.Source = "orange_status";
                                break;

                            case StatusColorEnum.Green:
                                ConnectionStatusImg.Source = "green_status";
                                break;
                        }
                    }
                    catch (Exception e) { Console.WriteLine(e); }
                });
            }
            catch (Exception e) { Console.WriteLine(e); }
        }

        private void HamburgerMenu_OnClicked(object sender, EventArgs e)
        {
            // Failures, such as there being no current Shell, are written to the console instead
            // of being thrown.
            try { Shell.Current.FlyoutIsPresented = true; }
            catch (Exception ex) { Console.WriteLine(ex); }
        }
    }
}
