// Stand-in for the AndroidHUD package (not served here): the loading overlay prints "HUD <status>" and
// "HUD dismissed"; a cancelable one is cancelled by an empty input line while it shows.
using System;
using Android.App;
using Android.Content;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace AndroidHUD
{
    public enum MaskType { None = 1, Clear = 2, Black = 3 }

    public class AndHUD
    {
        public static AndHUD Shared { get; } = new AndHUD();

        bool showing;

        public void Show(Context context, string status = null, int progress = -1, MaskType maskType = MaskType.Black,
                         TimeSpan? timeout = null, Action clickCallback = null, bool centered = true, Action cancelCallback = null,
                         Action<Dialog> prepareDialogCallback = null, Action<Dialog> dialogShownCallback = null)
        {
            lock (this)
            {
                showing = true;
                TextHost.HudCancel = cancelCallback;
            }
            StandIn.Print("HUD " + status);
        }

        public void Dismiss(Context context = null)
        {
            lock (this)
            {
                if (!showing) return;
                showing = false;
                TextHost.HudCancel = null;
            }
            StandIn.Print("HUD dismissed");
        }
    }
}
