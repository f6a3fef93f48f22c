/*
 * Implements the shared IDependencyService contract on Android, which Xamarin.Forms code reaches
 * through DependencyService.Get. It shows and hides a loading overlay and toasts on
 * MainActivity.CurrentContext. It reads version and build from the package manager and reads the
 * Wi-Fi name and IP address from WifiManager. It can also end the process. Version and build share
 * GetPackageInfo, which yields null when there is no package manager or package name.
 */
using System;
using Valmezo.IDependencyServices;
using Xamarin.Forms;
using AndHUD = AndroidHUD.AndHUD;
using Android.App;
using Android;
using Android.Provider;
using Android.Webkit;
using Android.Graphics;
using Android.Content.PM;

[assembly: Dependency(typeof(D6500.Droid.DependencyService_Android.DependencySvc_Android))]

namespace D6500.Droid.DependencyService_Android
{
    class DependencySvc_Android : IDependencyService
    {
        public string AppName= Xamarin.Essentials.AppInfo.Name;
        public void showDialog(bool isCancelable = false)
        {
            // When cancelable, the overlay's cancel callback calls DismissDialog so that
            // cancelling also removes the HUD; otherwise no callback is passed.
            if (isCancelable)
                AndHUD.Shared.Show(MainActivity.CurrentContext, "Loading...", -1, AndroidHUD.MaskType.Clear, null, null, true, () => DismissDialog(), null, null);
            else
                AndHUD.Shared.Show(MainActivity.CurrentContext, "Loading...", -1, AndroidHUD.MaskType.Clear, null, null, true, null, null, null);
        }

        public void DismissDialog()
        {
            AndHUD.Shared.Dismiss(MainActivity.CurrentContext);
        }

        public string GetVersion()
        {
            PackageInfo pinfo = GetPackageInfo();
            // Falls back to "0.0.0" when GetPackageInfo returns null or the version name is
            // missing.
            return pinfo?.VersionName ?? "0.0.0";
        }

        public long GetBuild()
        {
            PackageInfo pinfo = GetPackageInfo();
            // Returns 0 when no package info is available.
            return pinfo?.LongVersionCode ?? 0;
        }

        PackageInfo GetPackageInfo()
        {
            var context = global::Android.App.Application.Context;
            var pm = context.PackageManager;
            var packageName = context.PackageName;
            if (pm == null || string.IsNullOrEmpty(packageName))
                return null;
            return pm.GetPackageInfo(packageName, 0);
        }

        public void CloseApp()
        {
            // Ends the current process at once rather than finishing activities.
            Android.OS.Process.KillProcess(Android.OS.Process.MyPid());
        }

        public void showToast(string message, bool isCenter = false, bool IsLongToast = false)
        {
            Android.Widget.ToastLength length = IsLongToast ? Android.Widget.ToastLength.Long : Android.Widget.ToastLength.Short;

            if (isCenter)
            {
                Android.Widget.Toast toast = Android.Widget.Toast.MakeText(MainActivity.CurrentContext, message, length);
                // The null-conditional calls skip centring and showing if MakeText returned null.
                toast?.SetGravity(global::Android.Views.GravityFlags.Center, 0, 0);
                toast?.Show();
            }
            else
            {
                Android.Widget.Toast.MakeText(MainActivity.CurrentContext, message, length)?.Show();
            }
        }

        public string GetNetworkName()
        {
            try
            {
                Android.Net.Wifi.WifiManager wm = (Android.Net.Wifi.WifiManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.WifiService);
                Android.Net.Wifi.WifiInfo wInfo = wm?.ConnectionInfo;
                // Returns an empty string, not "Not Connected", when there is no connection info.
                if (wInfo == null)
                    return "";
                string SSID = wInfo.SSID;
                string BSSID = wInfo.BSSID;
               
                // Android reports SSIDs wrapped in double quotes, and reports "<unknown ssid>"
                // when the name is withheld. Trimming turns "\"Home\"" into Home, and the BSSID is
                // used as a fallback.
                if (!string.IsNullOrEmpty(SSID) && SSID != "<unknown ssid>")
                    return SSID.Trim(new char[] { ' ', '"' });
                else if (!string.IsNullOrEmpty(BSSID))
                    return BSSID.Trim(new char[] { ' ', '"' });
                else
                    return "Not Connected";
            }
            catch (Exception ex)
            {
                // Logs through the registered service, which resolves back to this class.
                DependencyService.Get< IDependencyService>().WriteLogError(ex);
                return "Not Connected";
            }
           
        }

        public string GetIPAddress()
        {
            Android.Net.Wifi.WifiManager wm = (Android.Net.Wifi.WifiManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.WifiService);
            int ip = wm?.ConnectionInfo?.IpAddress ?? 0;
            return new System.Net.IPAddress(BitConverter.GetBytes(ip)).ToString();
        }

        public void WriteLogInfo(string message)
        {
        }

        public void WriteLogDebug(string message)
        {
        }

        public void WriteLogError(string message)
        {
        }

        public void WriteLogError(Exception e)
        {
        }
    }
}
