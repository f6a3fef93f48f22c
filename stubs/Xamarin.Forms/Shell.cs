// Stand-in for Xamarin.Forms (not served here): Shell navigation. "//route" switches to a ShellContent
// (its page made once from ContentTemplate and reused), registered routes push fresh pages, ".." pops,
// "?a=b&c=d" is applied to the [QueryProperty] properties of the page shown after the navigation.
// An animated push or pop (GoToAsync's default, and the back button) shows the new top page after the
// platform's page transition: its OnAppearing (and the old page's OnDisappearing) follow a short delay.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class QueryPropertyAttribute : Attribute
    {
        public QueryPropertyAttribute(string name, string queryId) { Name = name; QueryId = queryId; }
        public string Name { get; }
        public string QueryId { get; }
    }

    public class ShellNavigationState
    {
        public ShellNavigationState(string location) { Location = new Uri(location ?? "", UriKind.RelativeOrAbsolute); }
        public ShellNavigationState(Uri location) { Location = location; }
        public Uri Location { get; }
        public static implicit operator ShellNavigationState(string location) => new ShellNavigationState(location);
        public static implicit operator ShellNavigationState(Uri location) => new ShellNavigationState(location);
        public override string ToString() => Location.OriginalString;
    }

    public static class Routing
    {
        static readonly Dictionary<string, Type> routes = new Dictionary<string, Type>();

        public static void RegisterRoute(string route, Type type)
        {
            // Here, registering the same route again silently replaces the earlier type.
            // Xamarin.Forms throws an ArgumentException for a duplicated route.
            lock (routes) routes[route] = type;
        }

        internal static bool TryGetRoute(string route, out Type type)
        {
            lock (routes) return routes.TryGetValue(route, out type);
        }
    }

    public class MenuItem : Element
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(MenuItem));
        public static readonly BindableProperty IconImageSourceProperty = BindableProperty.Create(nameof(IconImageSource), typeof(ImageSource), typeof(MenuItem));

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public ImageSource IconImageSource { get => (ImageSource)GetValue(IconImageSourceProperty); set => SetValue(IconImageSourceProperty, value); }

        public event EventHandler Clicked;
        internal Delegate ClickedHandlers => Clicked;
        internal void SendClicked() => Clicked?.Invoke(this, EventArgs.Empty);
    }

    public class ShellContent : Element
    {
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(ShellContent));
        public static readonly BindableProperty IconProperty = BindableProperty.Create(nameof(Icon), typeof(ImageSource), typeof(ShellContent));
        public static readonly BindableProperty RouteProperty = BindableProperty.Create(nameof(Route), typeof(string), typeof(ShellContent));
        public static readonly BindableProperty ContentTemplateProperty = BindableProperty.Create(nameof(ContentTemplate), typeof(DataTemplate), typeof(ShellContent));

        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public ImageSource Icon { get => (ImageSource)GetValue(IconProperty); set => SetValue(IconProperty, value); }
        public string Route { get => (string)GetValue(RouteProperty); set => SetValue(RouteProperty, value); }
        public DataTemplate ContentTemplate { get => (DataTemplate)GetValue(ContentTemplateProperty); set => SetValue(ContentTemplateProperty, value); }

        Page page;
        internal readonly List<(string Route, Page Page)> Pushed = new List<(string, Page)>();

        /// <summary>The content's own page, made from ContentTemplate the first time it is needed.</summary>
        internal Page RootPage
        {
            get
            {
                if (page == null)
                {
                    // Here the page can only come from ContentTemplate, and a missing template
                    // throws. Xamarin.Forms also lets a ShellContent give its page directly
                    // through a Content property, which this stub lacks.
                    page = ContentTemplate?.CreateContent() as Page
                           ?? throw new InvalidOperationException($"ShellContent '{Route}' has no page template");
                    page.Parent = this;
                }
                return page;
            }
        }

        internal Page TopPage => Pushed.Count > 0 ? Pushed[Pushed.Count - 1].Page : RootPage;

        internal override IEnumerable<Element> LogicalChildren =>
            (page == null ? Enumerable.Empty<Element>() : new Element[] { page }).Concat(Pushed.Select(p => p.Page));
    }

    [ContentProperty("Items")]
    public class ShellItem : Element
    {
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(ShellItem));
        public static readonly BindableProperty RouteProperty = BindableProperty.Create(nameof(Route), typeof(string), typeof(ShellItem));
        public static readonly BindableProperty FlyoutDisplayOptionsProperty = BindableProperty.Create(nameof(FlyoutDisplayOptions), typeof(FlyoutDisplayOptions), typeof(ShellItem));

        public ShellItem() { Items = new ElementCollection<ShellContent>(this); }

        public IList<ShellContent> Items { get; }
        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public string Route { get => (string)GetValue(RouteProperty); set => SetValue(RouteProperty, value); }
        public FlyoutDisplayOptions FlyoutDisplayOptions { get => (FlyoutDisplayOptions)GetValue(FlyoutDisplayOptionsProperty); set => SetValue(FlyoutDisplayOptionsProperty, value); }

        internal override IEnumerable<Element> LogicalChildren => Items;

        /// <summary>A MenuItem placed among a Shell's items.</summary>
        public static implicit operator ShellItem(MenuItem menuItem) => new MenuShellItem(menuItem);
    }

    internal sealed class MenuShellItem : ShellItem
    {
        internal MenuShellItem(MenuItem item) { MenuItem = item; item.Parent = this; }
        internal MenuItem MenuItem { get; }
        internal override IEnumerable<Element> LogicalChildren => new Element[] { MenuItem };
    }

    public class FlyoutItem : ShellItem { }
    public class TabBar : ShellItem { }

    [ContentProperty("Items")]
    public class Shell : Page
    {
        public static readonly BindableProperty NavBarIsVisibleProperty = BindableProperty.Create("NavBarIsVisible", typeof(bool), typeof(Shell), true);
        public static readonly BindableProperty TabBarIsVisibleProperty = BindableProperty.Create("TabBarIsVisible", typeof(bool), typeof(Shell), true);
        public static new readonly BindableProperty BackgroundColorProperty = BindableProperty.Create("BackgroundColor", typeof(Color), typeof(Shell), Color.Default);
        public static readonly BindableProperty ForegroundColorProperty = BindableProperty.Create("ForegroundColor", typeof(Color), typeof(Shell), Color.Default);
        public static readonly BindableProperty TitleColorProperty = BindableProperty.Create("TitleColor", typeof(Color), typeof(Shell), Color.Default);
        public static readonly BindableProperty TabBarBackgroundColorProperty = BindableProperty.Create("TabBarBackgroundColor", typeof(Color), typeof(Shell), Color.Default);
        public static readonly BindableProperty TabBarUnselectedColorProperty = BindableProperty.Create("TabBarUnselectedColor", typeof(Color), typeof(Shell), Color.Default);
        public static readonly BindableProperty TabBarTitleColorProperty = BindableProperty.Create("TabBarTitleColor", typeof(Color), typeof(Shell), Color.Default);
        public static readonly BindableProperty FlyoutIsPresentedProperty = BindableProperty.Create(nameof(FlyoutIsPresented), typeof(bool), typeof(Shell));
        public static readonly BindableProperty FlyoutHeaderTemplateProperty = BindableProperty.Create(nameof(FlyoutHeaderTemplate), typeof(DataTemplate), typeof(Shell));

        const int TransitionMilliseconds = 300;   // about Android's fragment transition

        ShellContent current;
        Page shown;
        object flyoutHeader;

        public Shell() { Items = new ElementCollection<ShellItem>(this); }

        public static Shell Current => Application.Current?.MainPage as Shell;

        public IList<ShellItem> Items { get; }
        public bool FlyoutIsPresented { get => (bool)GetValue(FlyoutIsPresentedProperty); set => SetValue(FlyoutIsPresentedProperty, value); }
        public DataTemplate FlyoutHeaderTemplate { get => (DataTemplate)GetValue(FlyoutHeaderTemplateProperty); set => SetValue(FlyoutHeaderTemplateProperty, value); }

        public static bool GetNavBarIsVisible(BindableObject obj) => (bool)obj.GetValue(NavBarIsVisibleProperty);
        public static void SetNavBarIsVisible(BindableObject obj, bool value) => obj.SetValue(NavBarIsVisibleProperty, value);
        public static bool GetTabBarIsVisible(BindableObject obj) => (bool)obj.GetValue(TabBarIsVisibleProperty);
        public static void SetTabBarIsVisible(BindableObject obj, bool value) => obj.SetValue(TabBarIsVisibleProperty, value);

        internal override IEnumerable<Element> LogicalChildren => Items;

        internal IEnumerable<ShellContent> AllContents => Items.SelectMany(i => i.Items);

        internal ShellContent CurrentContent => current ??= AllContents.FirstOrDefault();
        internal ShellItem CurrentItem => CurrentContent?.Parent as ShellItem;
        internal Page CurrentPage => CurrentContent?.TopPage;
        internal int PushedCount => CurrentContent?.Pushed.Count ?? 0;

        internal string CurrentRoute =>
            CurrentContent == null ? "" : "//" + CurrentContent.Route + string.Concat(CurrentContent.Pushed.Select(p => "/" + p.Route));

        /// <summary>The first value set on the page or one of its parents up to the Shell, else the default.</summary>
        internal static object GetEffective(BindableProperty p, Element from)
        {
            for (var e = from; e != null; e = e.Parent)
                if (e.IsSet(p)) return e.GetValue(p);
            return p.Default;
        }

        internal object FlyoutHeader => flyoutHeader ??= FlyoutHeaderTemplate?.CreateContent();

        public Task GoToAsync(ShellNavigationState state, bool animate = true)
        {
            try
            {
                return Navigate(state?.Location.OriginalString ?? "", animate);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Shell: navigation to '{state}' failed: {ex}");
                return Task.FromException(ex);
            }
        }

        ShellContent FindContent(string route) =>
            AllContents.FirstOrDefault(c => c.Route == route) ?? Items.FirstOrDefault(i => i.Route == route)?.Items.FirstOrDefault();

        static Page MakePage(string route)
        {
            if (!Routing.TryGetRoute(route, out var type))
                throw new ArgumentException($"unable to figure out route for: {route}", nameof(route));
            return (Page)Activator.CreateInstance(type);
        }

        Task Navigate(string location, bool animate)
        {
            string path = location, query = null;
            int q = location.IndexOf('?');
            if (q >= 0) { path = location.Substring(0, q); query = location.Substring(q + 1); }

            var target = CurrentContent ?? throw new InvalidOperationException("Shell has no content");
            var stack = new List<(string Route, Page Page)>(target.Pushed);
            var segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            int first = 0;
            if (path.StartsWith("//"))
            {
                if (segments.Length == 0) throw new ArgumentException($"unable to figure out route for: {location}");
                target = FindContent(segments[0]) ?? throw new ArgumentException($"unable to figure out route for: {location}");
                stack.Clear();
                first = 1;
            }
            for (int i = first; i < segments.Length; i++)
            {
                string seg = segments[i];
                if (seg == "..")
                {
                    if (stack.Count == 0) throw new InvalidOperationException("There is no page to go back to");
                    stack.RemoveAt(stack.Count - 1);
                }
                else if (Routing.TryGetRoute(seg, out _))
                    stack.Add((seg, MakePage(seg)));
                else if (stack.Count == 0 && FindContent(seg) is ShellContent c)
                    target = c;
                else
                    throw new ArgumentException($"unable to figure out route for: {location}");
            }

            var top = stack.Count > 0 ? stack[stack.Count - 1].Page : target.RootPage;   // made before anything changes
            bool transition = animate && target == current && !stack.SequenceEqual(target.Pushed);   // a push or pop on screen
            foreach (var (_, page) in stack) page.Parent = target;
            target.Pushed.Clear();
            target.Pushed.AddRange(stack);
            if (target != current) FlyoutIsPresented = false;
            current = target;
            ApplyQuery(top, query);
            if (transition) return AfterTransition();
            UpdateShown();
            return Task.CompletedTask;
        }

        /// <summary>The page change is shown once the transition ends, on the main thread; the text host counts it as work in progress.</summary>
        Task AfterTransition()
        {
            var loop = MainLoop.Instance;
            if (loop == null || !IsShown) { UpdateShown(); return Task.CompletedTask; }
            var done = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            loop.OperationStarted();
            Task.Delay(TransitionMilliseconds).ContinueWith(_ => loop.Post(__ =>
            {
                try { UpdateShown(); }
                finally
                {
                    loop.OperationCompleted();
                    done.TrySetResult(null);
                }
            }, null));
            return done.Task;
        }

        static void ApplyQuery(Page page, string query)
        {
            if (string.IsNullOrEmpty(query)) return;
            var values = new Dictionary<string, string>();
            foreach (var pair in query.Split('&'))
            {
                int eq = pair.IndexOf('=');
                string k = eq < 0 ? pair : pair.Substring(0, eq), v = eq < 0 ? "" : pair.Substring(eq + 1);
                values[Uri.UnescapeDataString(k)] = Uri.UnescapeDataString(v);
            }
            // Only the page's own [QueryProperty] properties receive query values here.
            // Xamarin.Forms also hands the query to a page or BindingContext that implements
            // IQueryAttributable.
            foreach (var qp in page.GetType().GetCustomAttributes<QueryPropertyAttribute>(true))
                if (values.TryGetValue(qp.QueryId, out var v))
                    page.GetType().GetProperty(qp.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(page, v);
        }

        /// <summary>The tab bar or the flyout switches to a content, whose own pushed pages stay.</summary>
        internal void SwitchTo(ShellContent content)
        {
            if (content != current) FlyoutIsPresented = false;
            current = content;
            UpdateShown();
        }

        /// <summary>The page on screen gets OnDisappearing, the one now on top OnAppearing.</summary>
        void UpdateShown()
        {
            if (!IsShown) return;
            var page = CurrentPage;
            if (page == shown) return;
            var old = shown;
            shown = page;
            old?.SendDisappearing();
            page?.SendAppearing();
        }

        internal override void SendAppearing()
        {
            base.SendAppearing();
            UpdateShown();
        }

        internal override void SendDisappearing()
        {
            var old = shown;
            shown = null;
            old?.SendDisappearing();
            base.SendDisappearing();
        }

        /// <summary>Android's back button: close the flyout, else the page's own handling, else pop.</summary>
        internal override bool SendBackButtonPressed()
        {
            if (FlyoutIsPresented) { FlyoutIsPresented = false; return true; }
            var page = CurrentPage;
            if (page != null && page.SendBackButtonPressed()) return true;
            if (PushedCount > 0) { Navigate("..", true); return true; }
            return OnBackButtonPressed();
        }
    }
}
