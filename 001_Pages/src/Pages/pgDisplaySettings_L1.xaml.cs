/*
 * Settings page for the display selected in pgDisplayList, rebound to that display each time the
 * page appears. Picking a mode copies the target's timer status to every listed display and calls
 * SetTimerStatus on each, awaiting all calls together.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Valmezo.Services;
using System.Linq;
using Valmezo.Helpers;
using Valmezo.Models;

namespace D6500.Pages
{
	public partial class pgDisplaySettings_L1 : ContentPage
	{
		Display _TargetDisplay;
		public pgDisplaySettings_L1 ()
		{
			InitializeComponent ();
		}
		protected override void OnAppearing ()
		{
			base.OnAppearing();
			SetBinding();
		}

		private void SetBinding ()
		{
			// Read again on every appearance so the page follows the latest selection.
			_TargetDisplay = pgDisplayList.TargetDisplay;
			_TargetDisplay.UpdateDisplayedOptions ();
			BindingContext = _TargetDisplay;
		}

		private async void Mode_Tapped (object sender, EventArgs e)
		{
			List<string> Options = new List<string>
			{
				"Clock", "Timer", "Unit Counter", "Takt Count"
			};
			string result = await DisplayActionSheet("Mode", "Cancel", null, Options.ToArray());
			if (String.IsNullOrEmpty(result)) { return; }
			// The list position becomes the TmrMode value, so this order must match the enum;
			// "Timer" gives 1.
			int index = Options.IndexOf(result);
			if (index < 0) { return; }
			_TargetDisplay.TimerStatus.Mode = (Display.TmrMode)index;
			_TargetDisplay.UpdateDisplayedOptions();
			var task_list = new List<Task<bool>>();
			foreach (Display d in pgDisplayList.DisplayList)
			{
				// Every display takes the target's status, so a mode change is applied to all of
				// them.
				d.TimerStatus = _TargetDisplay.TimerStatus;
				task_list.Add(Config.RunFuncShowErrors(d.SetTimerStatus(), $"{d.IP} Err set mode"));
			}
			await Config.TaskWhenAll_Safe_Result(task_list);
		}

		private async void ClockSettings_Tapped (object sender, EventArgs e)
		{
			await TryShellNavigate_PushAsync("clocksettings");
		}

		private async void TimerSettings_Tapped (object sender, EventArgs e)
		{
			await TryShellNavigate_PushAsync("timersettings");
		}

		private async Task TryShellNavigate_PushAsync (string s)
		{
			// The exception is reported rather than rethrown because the async void handlers have
			// no caller to catch it.
			try { await Shell.Current.GoToAsync(s); }
			catch (Exception ex) { AnalyticsService.Report(ex); }
		}

	}
}
