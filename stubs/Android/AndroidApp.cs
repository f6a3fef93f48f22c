// Stand-in for Mono.Android (not served here): Android.App (Activity, ActivityAttribute, Application.Context, Dialog),
// the launcher that starts the head's MainLauncher activity as Android does, and the namespaces 002_Android only imports.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class ActivityAttribute : Attribute
    {
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    public class Activity : Context
    {
        public bool IsFinishing { get; private set; }

        /// <summary>
        /// Only OnCreate exists here; unlike Android, no OnStart, OnResume or OnDestroy is ever
        /// called.
        /// </summary>
        protected virtual void OnCreate(Bundle savedInstanceState) { }

        public void StartActivity(Intent intent) => StandInLauncher.Queue(intent);

        /// <summary>
        /// Only sets the flag, and the launcher then drops the activity from its list; Android
        /// would also call OnPause, OnStop and OnDestroy.
        /// </summary>
        public virtual void Finish() => IsFinishing = true;

        public virtual void OnBackPressed() => Finish();

        internal void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);
    }

    public class Application : Context
    {
        /// <summary>The application's context.</summary>
        public static Context Context { get; } = new Application();
    }

    public class Dialog { }

    /// <summary>Android starting the app: the MainLauncher activity first; an activity started with StartActivity
    /// starts when the current OnCreate has returned; NoHistory and finished activities leave the stack;
    /// the program ends when no activity is left to run.</summary>
    public static class StandInLauncher
    {
        static readonly Queue<Intent> pending = new Queue<Intent>();
        static readonly List<Activity> stack = new List<Activity>();

        internal static void Queue(Intent intent) => pending.Enqueue(intent);

        public static int Run(Assembly head)
        {
            Xamarin.Forms.Platform.Android.TextHost.SetUpConsole();
            Xamarin.Forms.MainLoop.Install();
            AppManifest.Load(head);
            var launcher = head.GetTypes().FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            if (launcher == null)
            {
                Console.Error.WriteLine($"No activity in {head.GetName().Name} has [Activity(MainLauncher = true)]");
                return 1;
            }
            pending.Enqueue(new Intent(Application.Context, launcher));
            while (pending.Count > 0)
            {
                var intent = pending.Dequeue();
                foreach (var below in stack.Where(a => a.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true).ToList())
                    below.Finish();
                stack.RemoveAll(a => a.IsFinishing);
                var activity = (Activity)Activator.CreateInstance(intent.ActivityType, nonPublic: true);
                stack.Add(activity);
                // The saved-state bundle is always null here, whereas Android passes the saved
                // state when it recreates an activity.
                try { activity.PerformCreate(null); }
                catch (Exception ex) { Xamarin.Forms.Platform.Android.TextHost.Crash(ex); }
                stack.RemoveAll(a => a.IsFinishing);
            }
            return 0;
        }
    }

    /// <summary>The head's Properties/AndroidManifest.xml: package, label, version name and code.</summary>
    internal static class AppManifest
    {
        internal static string Package = "app", Label, VersionName = "1.0";
        internal static long VersionCode = 1;

        internal static void Load(Assembly head)
        {
            Label = head.GetName().Name;
            var candidates = new[] { AppContext.BaseDirectory, Path.GetDirectoryName(head.Location) ?? "" }
                .Select(d => Path.Combine(d, "Properties", "AndroidManifest.xml"));
            var file = candidates.FirstOrDefault(File.Exists);
            if (file == null) return;
            XNamespace android = "http://schemas.android.com/apk/res/android";
            var m = XDocument.Load(file).Root;
            Package = (string)m.Attribute("package") ?? Package;
            VersionName = (string)m.Attribute(android + "versionName") ?? VersionName;
            if (long.TryParse((string)m.Attribute(android + "versionCode"), out long code)) VersionCode = code;
            Label = (string)m.Element("application")?.Attribute(android + "label") ?? Label;
        }
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string Internet = "android.permission.INTERNET";
            public const string AccessWifiState = "android.permission.ACCESS_WIFI_STATE";
            public const string AccessNetworkState = "android.permission.ACCESS_NETWORK_STATE";
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }
}

namespace Android.Provider
{
    public static class Settings { }
}

namespace Android.Webkit
{
    public class CookieManager { }
}

namespace Android.Graphics
{
    public class Bitmap { }
}
