/*
 * Holds a display model for data binding and raises PropertyChanged when a different model is
 * assigned. A null model passed to the constructor is replaced by the default display.
 * StatusColorChangedEventArgs carries a status color to event handlers.
 */
using Valmezo;
using System;
using System.ComponentModel;
using Xamarin.Forms;

namespace D6500
{
    public class StatusColorChangedEventArgs : EventArgs
    {
        public StatusColorEnum Color;
    }

    #region VM_DisplaySettings
    public class VM_DisplaySettings : INotifyPropertyChanged
    {
        Valmezo.Models.Display _Display;
        public Valmezo.Models.Display vmDisplay
        {
            get { return _Display; }
            set
            {
                // The object casts force a reference comparison that ignores any equality overload
                // on Display, so only a different instance raises a notification.
                if ((object)value == (object)_Display)
                    return;
                _Display = value;
                OnPropertyChanged("vmDisplay");
            }
        }
        public VM_DisplaySettings() : this(null)
        {
        }

        public VM_DisplaySettings(Valmezo.Models.Display disp)
        {
            try
            {
                // If GetDefaultDisplay throws, the error is logged and vmDisplay stays null.
                vmDisplay = disp == null ? Valmezo.Models.Display.GetDefaultDisplay() : disp;
            }
            catch (Exception ex)
            {
                DependencyService.Get<Valmezo.IDependencyServices.IDependencyService>().WriteLogError(ex);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(
             [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
    #endregion
}
