/*
 * Maps one settings row to the SQLite table AppSetting through sqlite-net attributes, with an
 * auto-incremented key and three named columns. Each setter returns early on an unchanged value;
 * otherwise it stores the value and raises PropertyChanged, so bound views refresh only on a
 * change.
 */
using SQLite;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Valmezo.Models
	{
	[Table("AppSetting")]
	public class AppSetting : INotifyPropertyChanged
		{
		private int _apptheme;
		private int _displayPollingRate;
		private bool _initialAppSetupCompleted;
		
		[PrimaryKey, AutoIncrement]
		public int ID { get; set; }
		
		[Column("apptheme")]
		public int AppTheme
			{
			get => _apptheme;
			set
				{
				if (value == _apptheme)
					return;
				_apptheme = value;
				OnPropertyChanged(nameof(AppTheme));
				}
			}
			
		[Column("displaypollingrate")]
		public int DisplayPollingRate
			{
			get => _displayPollingRate;
			set
				{
				if (value == _displayPollingRate)
					return;
				// Values below 1 become 1, so 0 or -5 stores 1. The equality check runs first, so
				// setting 0 when the rate is already 1 still raises PropertyChanged.
				if (value < 1)
					value = 1;
				_displayPollingRate = value;
				OnPropertyChanged(nameof(DisplayPollingRate));
				}
			}
		
		[Column("initialappsetupcompleted")]
		public bool InitialAppSetupCompleted
			{
			get => _initialAppSetupCompleted;
			set
				{
				if (value == _initialAppSetupCompleted)
					return;
				_initialAppSetupCompleted = value;
				OnPropertyChanged(nameof(InitialAppSetupCompleted));
				}
			}
			
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// The setters pass names explicitly; CallerMemberName fills the name only when the
		/// argument is left out.
		/// </summary>
		protected void OnPropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
