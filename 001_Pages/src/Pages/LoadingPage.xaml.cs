/*
 * Content page that hands hardware back-button presses to the shared App.Me handler and returns
 * its result.
 */
namespace D6500
{
    public partial class LoadingPage : Xamarin.Forms.ContentPage
    {
        public LoadingPage()
        {
            InitializeComponent();
        }

        protected override bool OnBackButtonPressed()
        {
            return App.Me.OnBackButtonPressed();
        }
    }
}
