// Stand-in for Xamarin.Forms (not served here): Application, Page and ContentPage.
// Dialogs (DisplayAlert, DisplayPromptAsync, DisplayActionSheet) are answered by the platform's host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public class Page : VisualElement
    {
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(Page));

        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

        public event EventHandler Appearing;
        public event EventHandler Disappearing;

        internal bool IsShown { get; private set; }

        protected virtual void OnAppearing() { }
        protected virtual void OnDisappearing() { }
        protected virtual bool OnBackButtonPressed() => false;

        internal virtual void SendAppearing()
        {
            if (IsShown) return;
            IsShown = true;
            OnAppearing();
            Appearing?.Invoke(this, EventArgs.Empty);
        }

        internal virtual void SendDisappearing()
        {
            if (!IsShown) return;
            IsShown = false;
            OnDisappearing();
            Disappearing?.Invoke(this, EventArgs.Empty);
        }

        internal virtual bool SendBackButtonPressed() => OnBackButtonPressed();

        public Task DisplayAlert(string title, string message, string cancel) =>
            StandIn.Dialogs.Alert(title, message, null, cancel);

        public Task<bool> DisplayAlert(string title, string message, string accept, string cancel) =>
            StandIn.Dialogs.Alert(title, message, accept, cancel);

        public Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons) =>
            StandIn.Dialogs.ActionSheet(title, cancel, destruction, buttons ?? Array.Empty<string>());

        public Task<string> DisplayPromptAsync(string title, string message, string accept = "OK", string cancel = "Cancel",
                                               string placeholder = null, int maxLength = -1, Keyboard keyboard = default, string initialValue = "") =>
            StandIn.Dialogs.Prompt(title, message, accept, cancel, placeholder, maxLength, keyboard ?? Keyboard.Default, initialValue);
    }

    [ContentProperty("Content")]
    public class ContentPage : Page
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(View), typeof(ContentPage),
            changed: (b, o, n) => { if (o is View ov) ov.Parent = null; if (n is View nv) nv.Parent = (Element)b; });

        public View Content { get => (View)GetValue(ContentProperty); set => SetValue(ContentProperty, value); }
        internal override IEnumerable<Element> LogicalChildren => Content == null ? Enumerable.Empty<Element>() : new Element[] { Content };
    }

    public sealed class AppThemeChangedEventArgs : EventArgs
    {
        public AppThemeChangedEventArgs(OSAppTheme appTheme) { RequestedTheme = appTheme; }
        public OSAppTheme RequestedTheme { get; }
    }

    public class Application : Element
    {
        static Application current;
        Page mainPage;
        ResourceDictionary resources;
        OSAppTheme userAppTheme;
        bool started;

        public Application() { current = this; }

        public static Application Current { get => current; set => current = value; }

        public ResourceDictionary Resources
        {
            get => resources ??= new ResourceDictionary();
            set => resources = value;
        }

        internal bool HasResources => resources != null;
        internal override ResourceDictionary OwnResources => resources;

        /// <summary>Unspecified means "as the phone is set", which here is Light.</summary>
        public OSAppTheme RequestedTheme => userAppTheme == OSAppTheme.Unspecified ? OSAppTheme.Light : userAppTheme;

        public OSAppTheme UserAppTheme
        {
            get => userAppTheme;
            set
            {
                if (userAppTheme == value) return;
                var before = RequestedTheme;
                userAppTheme = value;
                OnPropertyChanged();
                if (before == RequestedTheme) return;
                ThemeChangedInternal?.Invoke();
                RequestedThemeChanged?.Invoke(this, new AppThemeChangedEventArgs(RequestedTheme));
            }
        }

        public event EventHandler<AppThemeChangedEventArgs> RequestedThemeChanged;
        internal static event Action ThemeChangedInternal;

        public Page MainPage
        {
            get => mainPage;
            set
            {
                if (mainPage == value) return;
                var old = mainPage;
                mainPage = value;
                if (value != null) value.Parent = this;
                OnPropertyChanged();
                if (!started) return;
                old?.SendDisappearing();
                ShowMainPageSoon();
            }
        }

        internal override IEnumerable<Element> LogicalChildren => mainPage == null ? Enumerable.Empty<Element>() : new Element[] { mainPage };

        /// <summary>A page appears once the platform has it on screen: after the work queued now.</summary>
        void ShowMainPageSoon()
        {
            var page = mainPage;
            Device.BeginInvokeOnMainThread(() => { if (mainPage == page) page?.SendAppearing(); });
        }

        protected virtual void OnStart() { }
        protected virtual void OnSleep() { }
        protected virtual void OnResume() { }

        /// <summary>The platform has the application on screen: OnStart, then the main page appears.</summary>
        internal void SendStart()
        {
            started = true;
            ShowMainPageSoon();
            OnStart();
        }

        internal bool SendBackButtonPressed() => mainPage?.SendBackButtonPressed() ?? false;
    }
}

namespace Xamarin.Forms.Internals
{
    /// <summary>Kept as in Xamarin.Forms.Internals (nothing is linked away here).</summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers;
        public bool Conditional;
    }

    /// <summary>What the platform's host answers for the stand-in.</summary>
    internal interface IDialogHost
    {
        Task<bool> Alert(string title, string message, string accept, string cancel);
        Task<string> Prompt(string title, string message, string accept, string cancel, string placeholder, int maxLength, Keyboard keyboard, string initialValue);
        Task<string> ActionSheet(string title, string cancel, string destruction, string[] buttons);
    }

    /// <summary>Hooks the Android stand-in sets: dialogs, the screen's output, the app's name from its manifest.</summary>
    internal static class StandIn
    {
        internal static IDialogHost Dialogs = new NoDialogs();
        internal static Action<string> Print = Console.WriteLine;
        internal static string AppName;

        /// <summary>Without a host, every dialog is cancelled at once.</summary>
        sealed class NoDialogs : IDialogHost
        {
            public Task<bool> Alert(string title, string message, string accept, string cancel) => Task.FromResult(false);
            public Task<string> Prompt(string title, string message, string accept, string cancel, string placeholder, int maxLength, Keyboard keyboard, string initialValue) => Task.FromResult<string>(null);
            public Task<string> ActionSheet(string title, string cancel, string destruction, string[] buttons) => Task.FromResult(cancel);
        }
    }
}
