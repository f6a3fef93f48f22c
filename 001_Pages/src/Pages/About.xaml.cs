/*
 * Shows the app's name, version and build each time the page appears, with version and build read
 * from a registered dependency service; back presses are handed to App.Me.
 */
using Valmezo.IDependencyServices;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace D6500.Pages
{
	public partial class About : ContentPage
	{
		public About()
		{
			InitializeComponent();
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

			var ds = DependencyService.Get<IDependencyService>();
			lblAppName.Text = AppInfo.Name;
			lblVersion.Text = "Version " + ds.GetVersion();
			lblBuild.Text = "Build " + ds.GetBuild();
		}

		protected override bool OnBackButtonPressed()
		{
			return App.Me.OnBackButtonPressed();
		}
	}
}
