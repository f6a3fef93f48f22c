// Stand-in for Xamarin.Essentials (not served here): AppInfo.Name, Launcher.OpenAsync (prints "OPEN url"),
// FileSystem.AppDataDirectory ($STANDIN_APPDATA, else a folder under the user's local application data).
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Essentials
{
    public static class AppInfo
    {
        /// <summary>The manifest's android:label, as the Android stand-in read it.</summary>
        public static string Name => StandIn.AppName ?? Assembly.GetEntryAssembly()?.GetName().Name;
    }

    public static class Launcher
    {
        public static Task OpenAsync(string uri)
        {
            StandIn.Print("OPEN " + uri);
            return Task.CompletedTask;
        }

        public static Task OpenAsync(Uri uri) => OpenAsync(uri.OriginalString);
    }

    public static class FileSystem
    {
        public static string AppDataDirectory
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("STANDIN_APPDATA");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                                       "D6500-standin", AppInfo.Name ?? "app");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
    }
}
