/*
 * Lets the user edit the timer options of pgDisplayList.TargetDisplay, which becomes the page's
 * binding context each time the page appears. Picker and switch handlers change that display's
 * OptionBits, refresh its displayed options, then send the same option bytes to every display in
 * pgDisplayList.DisplayList in parallel. When the page disappears, each listed display saves its
 * settings over TCP. Rows that lead to sub-pages use Shell routes, and navigation exceptions are
 * reported instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Valmezo.Enumeration;
using Valmezo.Helpers;
using Xamarin.Forms;
using Models = Valmezo.Models;
using Services = Valmezo.Services;

namespace D6500.Pages;

public partial class TimerSettings : ContentPage
{
	bool isDoneLoading = false;

	Models.Display _TargetDisplay;

	public TimerSettings ()
	{
		InitializeComponent ();
	}

	protected override void OnAppearing ()
	{
		base.OnAppearing ();
		SetBinding ();
	}

	protected override async void OnDisappearing ()
	{
		base.OnDisappearing ();

		// Cleared before saving so switch events raised while the page is torn down make
		// SuppressLeadingZero_Tapped return early instead of sending options.
		isDoneLoading = false;

        await SaveChanges ();
	}

	async Task SaveChanges ()
	{
        List<Task<bool>> taskList = new List<Task<bool>>();

        foreach (Models.Display d in pgDisplayList.DisplayList)
            taskList.Add(Config.RunFuncShowErrors(d.SaveSettingsTCP(), d.IP + " Err save settings"));

        await Config.TaskWhenAll_Safe(taskList);
	}

	void SetBinding ()
	{
		// Setting BindingContext can push a value into the switch and raise its toggle event, so
		// the flag stays false until binding ends and that handler ignores the event.
		isDoneLoading = false;

		_TargetDisplay = pgDisplayList.TargetDisplay;

		_TargetDisplay.UpdateDisplayedOptions ();

		BindingContext = _TargetDisplay;

		isDoneLoading = true;
	}
	
	async void Buttons_Tapped(object sender, EventArgs e)
	{
		await TryShellNavigate_PushAsync ("buttonsettings");
	}

	async void ChimeSettings_Tapped(object sender, EventArgs e)
	{
		await TryShellNavigate_PushAsync ("chimesettings");
	}

	
	async void ChimeTimes_Tapped(object sender, EventArgs e)
	{
		await TryShellNavigate_PushAsync ("chimetimes?chimetype=Timer");
	}
	
	async void IntervalUnit_Tapped(object sender, EventArgs e)
	{
        // The regex puts a space between a lowercase and an uppercase letter, so
        // "HundredthsOfSecs" becomes "Hundredths Of Secs". The order matters: the picked position
        // is cast to IntervalUnit below, so Hundredths is 0 and Days is 4.
        List<string> Options = new List<string> { Regex.Replace(Enumerations.AdvancedintervalUnit.HundredthsOfSecs.ToString(), "(?<=[a-z])(?=[A-Z])", " "), Regex.Replace(Enumerations.AdvancedintervalUnit.Seconds.ToString(), "(?<=[a-z])(?=[A-Z])", " "), Regex.Replace(Enumerations.AdvancedintervalUnit.Minutes.ToString(), "(?<=[a-z])(?=[A-Z])", " "), Regex.Replace(Enumerations.AdvancedintervalUnit.Hours.ToString(), "(?<=[a-z])(?=[A-Z])", " "), Regex.Replace(Enumerations.AdvancedintervalUnit.Days.ToString(), "(?<=[a-z])(?=[A-Z])", " ") };

		string selectedOption = await DisplayActionSheet ("Interval Unit", "Cancel", null, Options.ToArray());
		if (string.IsNullOrEmpty(selectedOption))
			return;

		int index = Options.IndexOf (selectedOption);
		if (index < 0)
			return;

		_TargetDisplay.OptionBits.Timer_IntervalUnit = (Models.Display.IntervalUnit)index;
		_TargetDisplay.UpdateDisplayedOptions();

		await SetOptions ();
	}

	async void OnZeroEvent_Tapped(object sender, EventArgs e)
	{
		await TryShellNavigate_PushAsync ("onzeroevent");
	}

	async void SuppressLeadingZero_Tapped (object sender, EventArgs e)
	{
		if (!isDoneLoading)
			return;

		Switch s = sender as Switch;
		if (s is null)
			return;

		// On maps to 1 and off to 0.
		_TargetDisplay.OptionBits.Timer_ZeroSup = s.IsToggled ? 1 : 0;
		_TargetDisplay.UpdateDisplayedOptions();

		await SetOptions ();
	}
	
	async void TimeFormat_Tapped (object sender, EventArgs e)
	{
        // As with the interval unit, the list order gives the TimeFormat value: AsTime is 0 and
        // AsInterval is 1.
        List<string> Options = new List<string> { Regex.Replace(Enumerations.TimeFormat.AsTime.ToString(), "(?<=[a-z])(?=[A-Z])", " "), Regex.Replace(Enumerations.TimeFormat.AsInterval.ToString(), "(?<=[a-z])(?=[A-Z])", " ") };

		string selectedOption = await DisplayActionSheet("Display Format", "Cancel", null, Options.ToArray());
		if (string.IsNullOrEmpty(selectedOption))
			return;

		int index = Options.IndexOf(selectedOption);
		if (index < 0)
			return;

		_TargetDisplay.OptionBits.Timer_TimeFmt = (Models.Display.TimeFormat)index;
		_TargetDisplay.UpdateDisplayedOptions();

		await SetOptions();
	}
	
	async void ViewSettings_Tapped(object sender, EventArgs e)
	{
		await TryShellNavigate_PushAsync ("viewsettings");
	}

	Task SetOptions ()
	{
        List<Task> taskList = new List<Task>();

        foreach (Models.Display d in pgDisplayList.DisplayList)
            taskList.Add(HAL.SetOptionsPreserveSize(_TargetDisplay.OptionBits.bytevalue, d));

		return Config.TaskWhenAll_Safe(taskList);
	}

    async Task TryShellNavigate_PushAsync(string s)
    {
        try
        {
            await Shell.Current.GoToAsync(s);
        }
        catch (Exception ex)
        {
            // The exception is reported and not rethrown, so a failed route leaves the user on
            // this page.
            Services.AnalyticsService.Report(ex);
        }
    }
}
