/*
 * Applies the theme picked on this settings page and saves settings. Picker changes are ignored
 * until the page has appeared. After that, each change saves settings, blocks the refresh timer
 * and, after a short delay, sets the theme from the picker index. Settings are saved again when
 * the page disappears.
 */
using System;
using System.Threading.Tasks;
using Valmezo.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace D6500.Pages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class AppSettings
	{
		/// <summary>
		/// Set in the constructor and cleared in OnAppearing, so picker changes raised before the
		/// page appears do not apply a theme.
		/// </summary>
		private bool _loading;

		public AppSettings()
		{
			_loading = true;

			try
			{
				InitializeComponent();
			}
			catch (Exception ex)
			{
				AnalyticsService.Report(ex);
			}
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

            _loading = false;
		}

		protected override void OnDisappearing()
		{			
			App.Me.SaveAppSettings();

			base.OnDisappearing();
		}

		protected override bool OnBackButtonPressed()
		{
			return App.Me.OnBackButtonPressed();
		}

		private async void BackArrow_OnClicked(object sender, EventArgs e)
		{
			await Shell.Current.GoToAsync("//displays");
		}

		private async void Picker_OnSelectedIndexChanged(object sender, EventArgs e)
		{
			if (_loading)
			{
				return;
			}

			var pickerSender = sender as Picker;

			if (pickerSender == null)
			{
				return;
			}

			try
			{
				var idx = pickerSender.SelectedIndex;

				// An index of -1 means nothing is selected, so it must not be cast to a theme.
				if (idx == -1)
				{
					return;
				}

				App.Me.SaveAppSettings();
					
				App.Me.TH.BlockRefreshTimer();
				
				// ensures that blocking a few 100 milliseconds before changing theme avoids 
				// issues with Forms and CollectionView AppState not being refreshed properly
				await Task.Delay(100);
								
				// The index is cast directly, so the picker items must follow the OSAppTheme
				// order: 0 Unspecified, 1 Light, 2 Dark.
				Application.Current.UserAppTheme = (OSAppTheme) idx;				
			}
			catch (Exception ex)
			{
                AnalyticsService.Report(ex);
            }
		}
	}
}
