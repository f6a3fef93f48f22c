// Stand-in for Xamarin.Forms (not served here): Style/Setter (applied under local values), ResourceDictionary,
// OnPlatform, and the visual-state classes (kept as plain data: nothing here draws).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Xamarin.Forms
{
    /// <summary>
    /// Style.Apply runs its BasedOn chain before its own setters, and UnApply undoes them in the
    /// opposite order. Each Setter converts its value to the property's type, or attaches it when
    /// it is a binding. OnPlatform converts the entry whose platform list names
    /// Device.RuntimePlatform, and otherwise returns Default.
    /// </summary>
    [ContentProperty("Setters")]
    public sealed class Style
    {
        internal Style() { }
        public Style(Type targetType) { TargetType = targetType; }

        public Type TargetType { get; internal set; }
        public Style BasedOn { get; set; }
        public IList<Setter> Setters { get; } = new List<Setter>();
        public bool ApplyToDerivedTypes { get; set; }
        public bool CanCascade { get; set; }
        public string Class { get; set; }

        internal void Apply(BindableObject target)
        {
            BasedOn?.Apply(target);
            foreach (var s in Setters) s.Apply(target);
        }

        internal void UnApply(BindableObject target)
        {
            foreach (var s in Setters) s.UnApply(target);
            BasedOn?.UnApply(target);
        }
    }

    [ContentProperty("Value")]
    public sealed class Setter
    {
        public BindableProperty Property { get; set; }
        public object Value { get; set; }
        public string TargetName { get; set; }

        internal void Apply(BindableObject target)
        {
            // Setters with a TargetName are skipped, here and in UnApply; Xamarin.Forms applies
            // them to the element of that name.
            if (Property == null || TargetName != null) return;
            if (Value is BindingBase b) target.AttachBinding(Property, b, true);
            else target.Set(Property, Conv.Convert(Value, Property.Type), true, false);
        }

        internal void UnApply(BindableObject target)
        {
            if (Property != null && TargetName == null) target.ClearStyled(Property);
        }
    }

    public class ResourceDictionary : IEnumerable<KeyValuePair<string, object>>
    {
        readonly Dictionary<string, object> items = new Dictionary<string, object>();

        public void Add(string key, object value) => items.Add(key, value);

        /// <summary>A keyless (implicit) style, found by the full name of its target type.</summary>
        public void Add(Style implicitStyle) => items[implicitStyle.TargetType.FullName] = implicitStyle;

        public object this[string index]
        {
            get => items.TryGetValue(index, out var v) ? v : throw new KeyNotFoundException($"The resource '{index}' is not present in the dictionary.");
            set => items[index] = value;
        }

        public bool TryGetValue(string key, out object value) => items.TryGetValue(key, out value);
        public bool ContainsKey(string key) => items.ContainsKey(key);
        public int Count => items.Count;
        public IEnumerable<string> Keys => items.Keys;

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class VisualStateManager
    {
        public static readonly BindableProperty VisualStateGroupsProperty = BindableProperty.Create("VisualStateGroups", typeof(VisualStateGroupList), typeof(VisualStateManager));
        public static VisualStateGroupList GetVisualStateGroups(BindableObject element) => (VisualStateGroupList)element.GetValue(VisualStateGroupsProperty);
        public static void SetVisualStateGroups(BindableObject element, VisualStateGroupList value) => element.SetValue(VisualStateGroupsProperty, value);
    }

    public sealed class VisualStateGroupList : List<VisualStateGroup> { }

    [ContentProperty("States")]
    public sealed class VisualStateGroup
    {
        public string Name { get; set; }
        public IList<VisualState> States { get; } = new List<VisualState>();
    }

    [ContentProperty("Setters")]
    public sealed class VisualState
    {
        public string Name { get; set; }
        public IList<Setter> Setters { get; } = new List<Setter>();
        public Type TargetType { get; set; }
    }

    internal interface IOnPlatform
    {
        object ValueForPlatform { get; }
    }

    [ContentProperty("Platforms")]
    public sealed class OnPlatform<T> : IOnPlatform
    {
        public IList<On> Platforms { get; } = new List<On>();
        public T Default { get; set; }

        object IOnPlatform.ValueForPlatform
        {
            get
            {
                var on = Platforms.FirstOrDefault(p => p.Platform != null && p.Platform.Contains(Device.RuntimePlatform));
                return on == null ? Default : Conv.Convert(on.Value, typeof(T));
            }
        }

        public static implicit operator T(OnPlatform<T> onPlatform) => (T)((IOnPlatform)onPlatform).ValueForPlatform;
    }

    [ContentProperty("Value")]
    public sealed class On
    {
        public IList<string> Platform { get; set; }
        public object Value { get; set; }
    }
}
