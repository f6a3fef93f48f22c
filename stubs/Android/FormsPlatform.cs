// Stand-in for Xamarin.Forms.Platform.Android (not served here): Forms.Init and FormsAppCompatActivity,
// whose LoadApplication runs the text host (the phone's screen and touch, on stdin/stdout).
using System;
using Android.App;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        /// <summary>Platform "Android", the main thread, the app's name, and the [assembly: Dependency] implementations
        /// of the activity's assembly.</summary>
        public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle)
        {
            MainLoop.Install();
            Device.RuntimePlatform = "Android";
            StandIn.AppName = AppManifest.Label;
            DependencyService.RegisterAssembly(activity.GetType().Assembly);
            IsInitialized = true;
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        Application application;

        /// <summary>Shows the application and runs the text host until quit, end of input or the activity finishes.</summary>
        protected void LoadApplication(Application application)
        {
            this.application = application ?? throw new ArgumentNullException(nameof(application));
            new TextHost(this, application).Run();
        }

        /// <summary>The Forms application handles back first (flyout, page, pop); else the activity finishes.</summary>
        public override void OnBackPressed()
        {
            if (application != null && application.SendBackButtonPressed()) return;
            base.OnBackPressed();
        }
    }
}
