// Stand-in for Mono.Android (not served here): Context, Intent, PackageManager (version from the manifest),
// Bundle, Process (KillProcess prints "APP CLOSED" and ends the program), Toast (prints "TOAST text"),
// GravityFlags and WifiManager (the phone's Wi-Fi from $STANDIN_WIFI_SSID / $STANDIN_WIFI_IP).
using System;
using System.Net;
using Android.App;
using Android.Content.PM;
using Xamarin.Forms.Internals;

namespace Android.Content
{
    public abstract class Context
    {
        public const string WifiService = "wifi";

        public virtual PackageManager PackageManager => PackageManager.Instance;
        public virtual string PackageName => AppManifest.Package;

        /// <summary>
        /// Only the Wi-Fi service exists here, and any other name gives null, whereas Android
        /// returns the matching system service.
        /// </summary>
        public virtual object GetSystemService(string name) => name == WifiService ? new Android.Net.Wifi.WifiManager() : null;
    }

    public class Intent
    {
        public Intent(Context packageContext, Type type) { ActivityType = type; }
        internal Type ActivityType { get; }
    }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1, User = 2, Behind = 3, Sensor = 4, Nosensor = 5 }

    [Flags]
    public enum ConfigChanges { Mcc = 1, Mnc = 2, Locale = 4, Touchscreen = 8, Keyboard = 16, KeyboardHidden = 32, Navigation = 64, Orientation = 128, ScreenLayout = 256, UiMode = 512, ScreenSize = 1024, SmallestScreenSize = 2048 }

    [Flags]
    public enum PackageInfoFlags { Activities = 1, Receivers = 2, Services = 4, Providers = 8, Instrumentation = 16, Signatures = 64, MetaData = 128 }

    public class PackageInfo
    {
        public string PackageName { get; internal set; }
        public string VersionName { get; internal set; }
        public long LongVersionCode { get; internal set; }
    }

    public class PackageManager
    {
        internal static readonly PackageManager Instance = new PackageManager();

        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            // An unknown package throws InvalidOperationException here, unlike Android, which
            // throws PackageManager.NameNotFoundException.
            if (packageName != AppManifest.Package) throw new InvalidOperationException($"NameNotFoundException: {packageName}");
            return new PackageInfo { PackageName = packageName, VersionName = AppManifest.VersionName, LongVersionCode = AppManifest.VersionCode };
        }
    }
}

namespace Android.OS
{
    public class Bundle { }

    public static class Process
    {
        public static int MyPid() => Environment.ProcessId;

        public static void KillProcess(int pid)
        {
            if (pid != Environment.ProcessId) return;
            StandIn.Print("APP CLOSED");
            Environment.Exit(0);
        }
    }
}

namespace Android.Views
{
    [Flags]
    public enum GravityFlags { NoGravity = 0, Top = 48, Bottom = 80, Left = 3, Right = 5, CenterVertical = 16, CenterHorizontal = 1, Center = 17, Fill = 119 }
}

namespace Android.Widget
{
    public enum ToastLength { Short = 0, Long = 1 }

    public class Toast
    {
        readonly string text;
        Toast(string text) { this.text = text; }

        public static Toast MakeText(Android.Content.Context context, string text, ToastLength duration) => new Toast(text);

        /// <summary>
        /// Gravity and offsets are ignored here, whereas on Android they position the toast.
        /// </summary>
        public virtual void SetGravity(Android.Views.GravityFlags gravity, int xOffset, int yOffset) { }

        public virtual void Show() => StandIn.Print("TOAST " + text);
    }
}

namespace Android.Net.Wifi
{
    public class WifiInfo
    {
        /// <summary>Quoted as Android reports it, or "&lt;unknown ssid&gt;".</summary>
        public string SSID { get; internal set; }
        public string BSSID { get; internal set; }
        /// <summary>IPv4 address in Android's byte order: new IPAddress(BitConverter.GetBytes(IpAddress)) gives it back.</summary>
        public int IpAddress { get; internal set; }
    }

    public class WifiManager
    {
        public WifiInfo ConnectionInfo
        {
            get
            {
                string ssid = Environment.GetEnvironmentVariable("STANDIN_WIFI_SSID");
                string ip = Environment.GetEnvironmentVariable("STANDIN_WIFI_IP");
                if (!IPAddress.TryParse(string.IsNullOrEmpty(ip) ? "127.0.0.1" : ip, out var address)) address = IPAddress.Loopback;
                bool known = !string.IsNullOrEmpty(ssid);
                return new WifiInfo
                {
                    SSID = known ? "\"" + ssid + "\"" : "<unknown ssid>",
                    BSSID = known ? "02:00:00:00:00:00" : null,
                    IpAddress = BitConverter.ToInt32(address.MapToIPv4().GetAddressBytes(), 0)
                };
            }
        }
    }
}
