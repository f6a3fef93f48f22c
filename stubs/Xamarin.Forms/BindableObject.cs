// Stand-in for Xamarin.Forms (not served here): bindable properties and bindings.
// Values live in two layers (local/binding over style), BindingContext flows down the element tree,
// bindings follow INotifyPropertyChanged along dotted paths, TwoWay ones write back with type conversion.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Xamarin.Forms
{
    public enum BindingMode { Default, TwoWay, OneWay, OneWayToSource, OneTime }

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public sealed class BindableProperty
    {
        internal readonly string Name;
        internal readonly Type Type;
        internal readonly Type Owner;
        internal readonly object Default;
        internal readonly BindingMode Mode;
        internal readonly Action<BindableObject, object, object> Changed;
        internal readonly Func<BindableObject, object, object> Coerce;

        BindableProperty(string name, Type type, Type owner, object def, BindingMode mode,
                         Action<BindableObject, object, object> changed, Func<BindableObject, object, object> coerce)
        {
            Name = name; Type = type; Owner = owner; Mode = mode; Changed = changed; Coerce = coerce;
            Default = def ?? (type.IsValueType ? Activator.CreateInstance(type) : null);
        }

        /// <summary>
        /// Internal here and without validateValue, propertyChanging or defaultValueCreator, unlike
        /// the public Xamarin.Forms Create.
        /// </summary>
        internal static BindableProperty Create(string name, Type type, Type owner, object def = null, BindingMode mode = BindingMode.OneWay,
                                                Action<BindableObject, object, object> changed = null, Func<BindableObject, object, object> coerce = null)
            => new BindableProperty(name, type, owner, def, mode, changed, coerce);

        public override string ToString() => Owner.Name + "." + Name;
    }

    public abstract class BindableObject : INotifyPropertyChanged
    {
        /// <summary>
        /// Only two value layers, local over styled; Xamarin.Forms has more precedence levels, such
        /// as implicit styles, dynamic resources and triggers.
        /// </summary>
        sealed class Slot
        {
            internal object Local, Styled;
            internal bool HasLocal, HasStyled;
            internal BindingExpression Binding, StyleBinding;
        }

        readonly Dictionary<BindableProperty, Slot> slots = new Dictionary<BindableProperty, Slot>();
        object context, inheritedContext;
        bool contextSet;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler BindingContextChanged;

        public object BindingContext
        {
            get => contextSet ? context : inheritedContext;
            set
            {
                var old = BindingContext;
                contextSet = true;
                context = value;
                if (!ReferenceEquals(old, value)) ContextChanged();
            }
        }

        internal void SetInheritedBindingContext(object value)
        {
            if (contextSet || ReferenceEquals(inheritedContext, value)) return;
            inheritedContext = value;
            ContextChanged();
        }

        void ContextChanged()
        {
            foreach (var s in slots.Values.ToArray())
            {
                s.Binding?.Apply();
                s.StyleBinding?.Apply();
            }
            OnBindingContextChanged();
        }

        protected virtual void OnBindingContextChanged() => BindingContextChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Only PropertyChanged is raised; this stub has no PropertyChanging event or
        /// propertyChanging callback, which Xamarin.Forms raises before a value changes.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        Slot SlotOf(BindableProperty p)
        {
            if (!slots.TryGetValue(p, out var s)) slots[p] = s = new Slot();
            return s;
        }

        public object GetValue(BindableProperty property)
        {
            if (slots.TryGetValue(property, out var s))
            {
                if (s.HasLocal) return s.Local;
                if (s.HasStyled) return s.Styled;
            }
            return property.Default;
        }

        internal bool IsSet(BindableProperty property) => slots.TryGetValue(property, out var s) && (s.HasLocal || s.HasStyled);

        public void SetValue(BindableProperty property, object value) => Set(property, value, false, false);

        internal void Set(BindableProperty p, object value, bool styled, bool fromBinding)
        {
            value = Conv.Convert(value, p.Type);
            if (p.Coerce != null) value = p.Coerce(this, value);
            var s = SlotOf(p);
            object old = GetValue(p);
            if (styled)
            {
                s.Styled = value;
                s.HasStyled = true;
            }
            else
            {
                s.Local = value;
                s.HasLocal = true;
                if (!fromBinding && s.Binding != null && (s.Binding.Mode == BindingMode.OneWay || s.Binding.Mode == BindingMode.OneTime))
                {
                    s.Binding.Detach();
                    s.Binding = null;
                }
            }
            object now = GetValue(p);
            if (Equals(old, now)) return;
            OnPropertyChanged(p.Name);
            if (!fromBinding && !styled) s.Binding?.PushBack(now);
            p.Changed?.Invoke(this, old, now);
        }

        internal void ClearStyled(BindableProperty p)
        {
            if (!slots.TryGetValue(p, out var s) || !s.HasStyled) return;
            object old = GetValue(p);
            s.StyleBinding?.Detach();
            s.StyleBinding = null;
            s.HasStyled = false;
            s.Styled = null;
            object now = GetValue(p);
            if (Equals(old, now)) return;
            OnPropertyChanged(p.Name);
            p.Changed?.Invoke(this, old, now);
        }

        public void SetBinding(BindableProperty targetProperty, BindingBase binding) => AttachBinding(targetProperty, binding, false);

        public void SetBinding(BindableProperty targetProperty, string path) => SetBinding(targetProperty, new Binding(path));

        public void SetAppThemeColor(BindableProperty targetProperty, Color light, Color dark)
            => SetBinding(targetProperty, new AppThemeBinding { Light = light, Dark = dark });

        internal void AttachBinding(BindableProperty p, BindingBase binding, bool styled)
        {
            var s = SlotOf(p);
            (styled ? s.StyleBinding : s.Binding)?.Detach();
            var e = binding.CreateExpression(this, p, styled);
            if (styled) s.StyleBinding = e; else s.Binding = e;
            e.Apply();
        }
    }

    public abstract class BindingBase
    {
        public BindingMode Mode { get; set; }
        public string StringFormat { get; set; }
        internal abstract BindingExpression CreateExpression(BindableObject target, BindableProperty property, bool styled);
    }

    internal abstract class BindingExpression
    {
        protected readonly BindableObject Target;
        protected readonly BindableProperty Property;
        protected readonly bool Styled;
        protected bool Detached;
        internal BindingMode Mode;

        protected BindingExpression(BindableObject target, BindableProperty property, bool styled, BindingMode mode)
        {
            Target = target; Property = property; Styled = styled;
            Mode = mode == BindingMode.Default ? property.Mode : mode;
        }

        internal abstract void Apply();
        internal virtual void Detach() => Detached = true;
        internal virtual void PushBack(object value) { }

        protected void SetTarget(object value)
        {
            if (!Conv.TryConvert(value, Property.Type, out var v)) v = Property.Default;
            Target.Set(Property, v, Styled, true);
        }

        /// <summary>Source changes may come from any thread: the target is updated on the main thread.</summary>
        protected void Reapply() => MainLoop.RunOnMain(() => { if (!Detached) Apply(); });
    }

    public sealed class Binding : BindingBase
    {
        public Binding() { }

        public Binding(string path, BindingMode mode = BindingMode.Default, IValueConverter converter = null,
                       object converterParameter = null, string stringFormat = null, object source = null)
        {
            Path = path; Mode = mode; Converter = converter; ConverterParameter = converterParameter;
            StringFormat = stringFormat; Source = source;
        }

        public string Path { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public object Source { get; set; }

        internal override BindingExpression CreateExpression(BindableObject target, BindableProperty property, bool styled)
            => new PathExpression(this, target, property, styled);

        sealed class PathExpression : BindingExpression
        {
            readonly Binding b;
            readonly string[] parts;
            readonly List<INotifyPropertyChanged> subscribed = new List<INotifyPropertyChanged>();

            internal PathExpression(Binding b, BindableObject target, BindableProperty property, bool styled)
                : base(target, property, styled, b.Mode)
            {
                this.b = b;
                string path = (b.Path ?? "").Trim();
                parts = path == "" || path == "." ? Array.Empty<string>() : path.Split('.');
            }

            object Source => b.Source ?? Target.BindingContext;

            /// <summary>
            /// Path parts match only plain public property names, so indexers such as [0] are not
            /// supported here, unlike Xamarin.Forms paths.
            /// </summary>
            static PropertyInfo Prop(object o, string name) =>
                o.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(p => p.Name == name && p.GetIndexParameters().Length == 0);

            internal override void Apply()
            {
                Unsubscribe();
                if (Detached || Mode == BindingMode.OneWayToSource) return;
                object cur = Source;
                bool ok = true;
                for (int i = 0; i < parts.Length; i++)
                {
                    if (cur == null) { ok = false; break; }
                    if (Mode != BindingMode.OneTime && cur is INotifyPropertyChanged n)
                    {
                        n.PropertyChanged += OnSourceChanged;
                        subscribed.Add(n);
                    }
                    var pi = Prop(cur, parts[i]);
                    if (pi == null) { ok = false; break; }
                    cur = pi.GetValue(cur);
                }
                // An unresolved path sets the property default; this stub has no FallbackValue or
                // TargetNullValue as Xamarin.Forms does.
                if (!ok) { SetTarget(Property.Default); return; }
                object v = cur;
                if (b.Converter != null) v = b.Converter.Convert(v, Property.Type, b.ConverterParameter, CultureInfo.CurrentCulture);
                if (b.StringFormat != null) v = string.Format(CultureInfo.CurrentCulture, b.StringFormat, v);
                SetTarget(v);
            }

            void OnSourceChanged(object sender, PropertyChangedEventArgs e)
            {
                if (Detached) return;
                if (!string.IsNullOrEmpty(e.PropertyName) && Array.IndexOf(parts, e.PropertyName) < 0) return;
                Reapply();
            }

            void Unsubscribe()
            {
                foreach (var n in subscribed) n.PropertyChanged -= OnSourceChanged;
                subscribed.Clear();
            }

            internal override void Detach()
            {
                base.Detach();
                Unsubscribe();
            }

            internal override void PushBack(object value)
            {
                if (Mode != BindingMode.TwoWay && Mode != BindingMode.OneWayToSource) return;
                if (parts.Length == 0) return;
                object owner = Source;
                for (int i = 0; i < parts.Length - 1 && owner != null; i++)
                    owner = Prop(owner, parts[i])?.GetValue(owner);
                if (owner == null) return;
                var pi = Prop(owner, parts[parts.Length - 1]);
                if (pi == null || !pi.CanWrite) return;
                object v = b.Converter != null ? b.Converter.ConvertBack(value, pi.PropertyType, b.ConverterParameter, CultureInfo.CurrentCulture) : value;
                if (Conv.TryConvert(v, pi.PropertyType, out var converted) && !Equals(pi.GetValue(owner), converted))
                    pi.SetValue(owner, converted);
            }
        }
    }

    /// <summary>{AppThemeBinding} and SetAppThemeColor: the value follows Application.RequestedTheme.</summary>
    internal sealed class AppThemeBinding : BindingBase
    {
        public object Light { get; set; }
        public object Dark { get; set; }
        public object Default { get; set; }

        internal override BindingExpression CreateExpression(BindableObject target, BindableProperty property, bool styled)
            => new ThemeExpression(this, target, property, styled);

        sealed class ThemeExpression : BindingExpression
        {
            readonly AppThemeBinding b;
            bool subscribed;

            internal ThemeExpression(AppThemeBinding b, BindableObject target, BindableProperty property, bool styled)
                : base(target, property, styled, BindingMode.OneWay) { this.b = b; }

            internal override void Apply()
            {
                if (Detached) return;
                if (!subscribed) { Application.ThemeChangedInternal += OnTheme; subscribed = true; }
                var theme = Application.Current?.RequestedTheme ?? OSAppTheme.Light;
                SetTarget(theme == OSAppTheme.Dark ? (b.Dark ?? b.Default) : (b.Light ?? b.Default));
            }

            void OnTheme() => Reapply();

            internal override void Detach()
            {
                base.Detach();
                Application.ThemeChangedInternal -= OnTheme;
                subscribed = false;
            }
        }
    }
}
