// Stand-in for Xamarin.Forms (not served here): the element tree. Parent links, name scopes (x:Name),
// resources and implicit styles looked up the tree, BindingContext handed down to children.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Xamarin.Forms
{
    /// <summary>The property XAML fills with an element's child elements.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    internal sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    public abstract class Element : BindableObject
    {
        Element parent;
        internal string XName;                          // x:Name, for the host
        internal Dictionary<string, object> NameScope;  // set on the root of each XAML load
        Style explicitStyle, implicitStyle;

        public Element Parent
        {
            get => parent;
            set
            {
                if (parent == value) return;
                parent = value;
                OnParentSet();
            }
        }

        protected virtual void OnParentSet()
        {
            SetInheritedBindingContext(parent?.BindingContext);
            RefreshImplicitStyles();
        }

        /// <summary>Resources up the tree changed for this subtree: its implicit styles are looked up again.</summary>
        void RefreshImplicitStyles()
        {
            RefreshImplicitStyle();
            foreach (var c in LogicalChildren.ToArray()) c.RefreshImplicitStyles();
        }

        /// <summary>The children the tree walks: content, layout children, list header and rows.</summary>
        internal virtual IEnumerable<Element> LogicalChildren => Enumerable.Empty<Element>();

        protected override void OnBindingContextChanged()
        {
            var ctx = BindingContext;
            foreach (var c in LogicalChildren.ToArray()) c.SetInheritedBindingContext(ctx);
            base.OnBindingContextChanged();
        }

        public T FindByName<T>(string name) => (T)FindByName(name);

        public object FindByName(string name)
        {
            for (var e = this; e != null; e = e.parent)
                if (e.NameScope != null)
                    return e.NameScope.TryGetValue(name, out var o) ? o : null;
            return null;
        }

        internal virtual ResourceDictionary OwnResources => null;

        internal bool TryFindResource(string key, out object value)
        {
            for (var e = this; e != null; e = e.parent)
                if (e.OwnResources != null && e.OwnResources.TryGetValue(key, out value)) return true;
            value = null;
            return Application.Current?.HasResources == true && Application.Current.Resources.TryGetValue(key, out value);
        }

        internal void SetExplicitStyle(Style style)
        {
            implicitStyle?.UnApply(this);
            implicitStyle = null;
            explicitStyle?.UnApply(this);
            explicitStyle = style;
            if (style != null) style.Apply(this);
            else RefreshImplicitStyle();
        }

        /// <summary>A keyless Style for this element's type, from its ancestors' resources or the application's.</summary>
        void RefreshImplicitStyle()
        {
            if (explicitStyle != null) return;
            Style found = null;
            for (var t = GetType(); t != null && found == null && t != typeof(Element); t = t.BaseType)
                if (TryFindResource(t.FullName, out var v) && v is Style s && (t == GetType() || s.ApplyToDerivedTypes))
                    found = s;
            if (found == implicitStyle) return;
            implicitStyle?.UnApply(this);
            implicitStyle = found;
            found?.Apply(this);
        }
    }

    /// <summary>Keeps the Parent of the elements it holds.</summary>
    internal sealed class ElementCollection<T> : ObservableCollection<T> where T : class
    {
        readonly Element owner;
        public ElementCollection(Element owner) { this.owner = owner; }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            if (item is Element e) e.Parent = owner;
        }

        protected override void SetItem(int index, T item)
        {
            if (this[index] is Element old) old.Parent = null;
            base.SetItem(index, item);
            if (item is Element e) e.Parent = owner;
        }

        protected override void RemoveItem(int index)
        {
            if (this[index] is Element old) old.Parent = null;
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (var e in this.OfType<Element>()) e.Parent = null;
            base.ClearItems();
        }
    }

    public class VisualElement : Element
    {
        public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty IsEnabledProperty = BindableProperty.Create(nameof(IsEnabled), typeof(bool), typeof(VisualElement), true);
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(nameof(BackgroundColor), typeof(Color), typeof(VisualElement), Color.Default);
        public static readonly BindableProperty WidthRequestProperty = BindableProperty.Create(nameof(WidthRequest), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty HeightRequestProperty = BindableProperty.Create(nameof(HeightRequest), typeof(double), typeof(VisualElement), -1d);
        public static readonly BindableProperty ScaleProperty = BindableProperty.Create(nameof(Scale), typeof(double), typeof(VisualElement), 1d);
        public static readonly BindableProperty StyleProperty = BindableProperty.Create(nameof(Style), typeof(Style), typeof(VisualElement),
            changed: (b, o, n) => ((Element)b).SetExplicitStyle((Style)n));

        ResourceDictionary resources;

        public bool IsVisible { get => (bool)GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }
        public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }
        public Color BackgroundColor { get => (Color)GetValue(BackgroundColorProperty); set => SetValue(BackgroundColorProperty, value); }
        public double WidthRequest { get => (double)GetValue(WidthRequestProperty); set => SetValue(WidthRequestProperty, value); }
        public double HeightRequest { get => (double)GetValue(HeightRequestProperty); set => SetValue(HeightRequestProperty, value); }
        public double Scale { get => (double)GetValue(ScaleProperty); set => SetValue(ScaleProperty, value); }
        public Style Style { get => (Style)GetValue(StyleProperty); set => SetValue(StyleProperty, value); }

        public ResourceDictionary Resources
        {
            get => resources ??= new ResourceDictionary();
            set => resources = value;
        }

        internal override ResourceDictionary OwnResources => resources;
    }

    public interface IGestureRecognizer : System.ComponentModel.INotifyPropertyChanged { }

    public class GestureRecognizer : Element, IGestureRecognizer { }

    public sealed class TappedEventArgs : EventArgs
    {
        public TappedEventArgs(object parameter) { Parameter = parameter; }
        public object Parameter { get; }
    }

    public sealed class TapGestureRecognizer : GestureRecognizer
    {
        public static readonly BindableProperty NumberOfTapsRequiredProperty = BindableProperty.Create(nameof(NumberOfTapsRequired), typeof(int), typeof(TapGestureRecognizer), 1);
        public int NumberOfTapsRequired { get => (int)GetValue(NumberOfTapsRequiredProperty); set => SetValue(NumberOfTapsRequiredProperty, value); }

        public event EventHandler Tapped;

        internal Delegate TappedHandlers => Tapped;
        /// <summary>
        /// In this stub the Tapped event's Parameter is always null, since the recognizer has no
        /// Command or CommandParameter. Xamarin.Forms passes the recognizer's CommandParameter and
        /// also runs its Command.
        /// </summary>
        internal void SendTapped(View sender) => Tapped?.Invoke(sender, new TappedEventArgs(null));
    }

    public class View : VisualElement
    {
        public static readonly BindableProperty HorizontalOptionsProperty = BindableProperty.Create(nameof(HorizontalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);
        public static readonly BindableProperty VerticalOptionsProperty = BindableProperty.Create(nameof(VerticalOptions), typeof(LayoutOptions), typeof(View), LayoutOptions.Fill);
        public static readonly BindableProperty MarginProperty = BindableProperty.Create(nameof(Margin), typeof(Thickness), typeof(View));

        public View() { GestureRecognizers = new ElementCollection<IGestureRecognizer>(this); }

        public LayoutOptions HorizontalOptions { get => (LayoutOptions)GetValue(HorizontalOptionsProperty); set => SetValue(HorizontalOptionsProperty, value); }
        public LayoutOptions VerticalOptions { get => (LayoutOptions)GetValue(VerticalOptionsProperty); set => SetValue(VerticalOptionsProperty, value); }
        public Thickness Margin { get => (Thickness)GetValue(MarginProperty); set => SetValue(MarginProperty, value); }
        public IList<IGestureRecognizer> GestureRecognizers { get; }
    }

    public abstract class Layout : View
    {
        public static readonly BindableProperty PaddingProperty = BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(Layout));
        public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }
    }

    [ContentProperty("Children")]
    public abstract class Layout<T> : Layout where T : View
    {
        protected Layout() { Children = new ElementCollection<T>(this); }
        public IList<T> Children { get; }
        internal override IEnumerable<Element> LogicalChildren => Children;
    }
}
