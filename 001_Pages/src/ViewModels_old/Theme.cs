namespace D6500.VM
{
    // AppSetting.AppTheme values, in the order of Xamarin.Forms.OSAppTheme
    public static class Theme
    {
        /// <summary>
        /// Casting 0 to OSAppTheme gives Unspecified, which follows the system setting.
        /// </summary>
        public const int System = 0;
        public const int Light = 1;
        public const int Dark = 2;
    }
}
