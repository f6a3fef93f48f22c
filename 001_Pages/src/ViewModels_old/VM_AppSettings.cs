/*
 * Exposes the app's current settings for data binding. If reading them throws or returns null, it
 * falls back to a built-in default settings object.
 */
using Valmezo.Models;
using System;
using Xamarin.Forms;

namespace D6500.VM
{
    public class VM_AppSettings : System.ComponentModel.INotifyPropertyChanged
    {
        AppSetting _vmAppSettings;
        public AppSetting vmAppSettings
        {
            get => _vmAppSettings;
            set
            {
                // There is no equality check here, so every assignment raises PropertyChanged,
                // even when the same instance is assigned again.
                _vmAppSettings = value;
                OnPropertyChanged(nameof(vmAppSettings));
            }
        }
        public VM_AppSettings() : base()
        {
            try
            {
                vmAppSettings = App.Me.AppSettings;
            }
            catch (Exception ex)
            {
                DependencyService.Get<Valmezo.IDependencyServices.IDependencyService>().WriteLogError(ex);
                vmAppSettings = null;
            }
            // This runs after the catch, so both a failed read and a null App.Me.AppSettings end
            // with these defaults, and the constructor never leaves vmAppSettings null.
            vmAppSettings ??= new AppSetting()
                { AppTheme = Theme.System, DisplayPollingRate = 2, InitialAppSetupCompleted = true };
        }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(
             [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
