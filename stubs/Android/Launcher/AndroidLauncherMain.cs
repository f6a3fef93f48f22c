// Stand-in for Android starting the app (linked into the head project by Android.Launcher.targets):
// the process's Main hands the head assembly to the launcher, which starts its MainLauncher activity;
// the process ends when the launcher has no activity left to run.
internal static class StandInAndroidLauncherMain
{
    private static int Main()
    {
        int code = global::Android.App.StandInLauncher.Run(typeof(StandInAndroidLauncherMain).Assembly);
        System.Environment.Exit(code);
        return code;
    }
}
