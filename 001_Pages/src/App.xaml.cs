/*
 * Starts the app: loads stored settings through one database helper, applies their theme, starts
 * the hardware layer with that helper, and shows a loading page until startup picks the first tab.
 */
using Valmezo.Helpers;
using Valmezo.Models;
using Xamarin.Forms;

namespace D6500;

public partial class App : Application
{
	public static App Me { get; private set; }
	public HAL TH { get; private set; }
	public AppSetting AppSettings { get; private set; }
	private readonly DBHelper oDB;

	public App()
	{
		InitializeComponent();

		Me = this;
		oDB = new DBHelper();
		AppSettings = oDB.LoadAppSettings();
		UserAppTheme = (OSAppTheme)AppSettings.AppTheme;
		TH = new HAL(oDB);
		TH.Init();
		TH.RebuildDisplaysListNoUI();
		MainPage = new LoadingPage();
	}

	protected override async void OnStart()
	{
		// The route is worked out before the shell replaces the loading page, and the tab is
		// selected only once the shell exists.
		string route = await HAL.DetermineViewTab();
		MainPage = new AppShell();
		await HAL.SelectViewTab(route);
	}

	public void SaveAppSettings() => oDB.SaveAppSettings(AppSettings);

	// back on a root page: ask, then leave
	public bool OnBackButtonPressed()
	{
		Device.BeginInvokeOnMainThread(async () =>
		{
			if (await Config.DisplayAlertMainPage_Task("Exit", "Do you want to close the app?", "Yes", "No"))
				Config.CloseApplication();
		});
		return true;
	}

	public void Dispose()
	{
		TH.StopPollTimer();
		TH.StopEmulatedTimers();
		TH.Dispose();
	}
}
