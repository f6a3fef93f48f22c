/*
 * A launcher activity that, under the splash theme, starts MainActivity and finishes itself right
 * away; NoHistory keeps it off the back stack.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using D6500;
namespace D6500.Droid
{
    [Activity(Icon = "@drawable/icon", Label = "D6500", MainLauncher = true, NoHistory = true, Theme = "@style/MainTheme.Splash", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class SplashActivity : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Intent intent = new Intent(this, typeof(MainActivity));
            StartActivity(intent);
            Finish();
        }
        /// <summary>
        /// Left empty so that Back does nothing while the splash is showing.
        /// </summary>
        public override void OnBackPressed()
        {
        }
    }
}
