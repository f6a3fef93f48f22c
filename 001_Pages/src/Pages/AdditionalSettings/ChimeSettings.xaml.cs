/*
 * Lets the user edit the chime options of one target display and copies those options to every
 * display in the list. Each time the page appears it rereads the target from pgDisplayList and
 * binds to it. Each tap handler prompts for a value, writes it into the target's OptionBits,
 * refreshes the shown options, then sends the target's option bytes to all displays at once.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Valmezo.Helpers;
using Valmezo.Models;
using Xamarin.Forms;

namespace D6500.Pages.ChimeSettingNav
{
	public partial class ChimeSettings : ContentPage
	{
		#region UiFields

		private Display _TargetDisplay;

		#endregion

		public ChimeSettings()
		{
			InitializeComponent();
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			SetBinding();
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();
			// Dropping the binding here is safe because SetBinding binds again on the next
			// appearance and picks up whichever display is then the target.
			BindingContext = null;
		}

		private void SetBinding()
		{
			_TargetDisplay = pgDisplayList.TargetDisplay;
			_TargetDisplay.UpdateDisplayedOptions();
			BindingContext = _TargetDisplay;
		}

		#region ToggleMethods

		private async void internalChime_Tapped(object sender, EventArgs e)
		{
			String[] Options = new string[] { "Chime Off", "Single Chime", "Double Chime" };
			string Result = await DisplayActionSheet("Internal Chime Cycles", "Cancel", null, Options);
			if (String.IsNullOrEmpty(Result))
			{
				return;
			}

			// The list position is the stored value, so "Double Chime" gives 2; any answer not in
			// Options, such as Cancel, gives -1 and is ignored.
			int Index = Array.IndexOf(Options, Result);
			if (Index < 0)
			{
				return;
			}

			_TargetDisplay.OptionBits.Chime_IntCyc = Index;
			_TargetDisplay.UpdateDisplayedOptions();
			await SetOptions();
		}

		private async void internalChimeVol_Tapped(object sender, EventArgs e)
		{
			int ChimeResult = await Config.PromptForNumericOption("Internal Chime Volume", "Range 0-9", 0, 9, _TargetDisplay.OptionBits.Chime_IntVol.ToString());
			// A negative result is treated as no valid entry, so nothing is changed or sent.
			if (ChimeResult < 0)
			{
				return;
			}

			_TargetDisplay.OptionBits.Chime_IntVol = ChimeResult;
			_TargetDisplay.UpdateDisplayedOptions();
			await SetOptions();
		}

		private async void externalChimeDuration_Tapped(object sender, EventArgs e)
		{
			// The value is in tenths of a second, so 25 means 2.5 seconds.
			int ChimeResult = await Config.PromptForNumericOption("External Chime Duration (1/10 sec)", "Range 0-255. 255=25.5s", 0, 255, _TargetDisplay.OptionBits.Chime_ExtTime.ToString());
			if (ChimeResult < 0)
			{
				return;
			}

			_TargetDisplay.OptionBits.Chime_ExtTime = ChimeResult;
			_TargetDisplay.UpdateDisplayedOptions();
			await SetOptions();
		}

		private Task SetOptions()
		{
			//Apply changes - SetOptions to display list
			List<Task> ConfigUpdateTasks = new List<Task>();
			foreach (Display display in pgDisplayList.DisplayList)
			{
				// Every display, the target included, gets the target's byte value, so all
				// displays end up with the same options.
				ConfigUpdateTasks.Add(HAL.SetOptionsPreserveSize(_TargetDisplay.OptionBits.bytevalue, display));
			}

			return Config.TaskWhenAll_Safe(ConfigUpdateTasks);
		}

		#endregion
	}
}
