// Stand-in for Xamarin.Forms (not served here): the value types, enums and type conversions
// that D6500's code and XAML use (Color, Thickness, LayoutOptions, GridLength, Keyboard, ImageSource, Brush...).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Xamarin.Forms
{
    /// <summary>
    /// Each value type parses XAML text through its own internal Parse, and Conv chooses among
    /// them. A string is routed by target type. Any other value is tried, in order, as an instance
    /// of the type, an enum or number, an implicit operator, a Color wrapped in a SolidColorBrush,
    /// and then IConvertible. An OnPlatform is first reduced to the current platform's value, and
    /// null becomes the default of a non-nullable value type.
    /// </summary>
    public enum NamedSize { Default, Micro, Small, Medium, Large, Body, Header, Title, Subtitle, Caption }
    [Flags] public enum FontAttributes { None = 0, Bold = 1, Italic = 2 }
    public enum TextAlignment { Start, Center, End }
    public enum StackOrientation { Vertical, Horizontal }
    public enum SeparatorVisibility { Default, None }
    public enum OSAppTheme { Unspecified, Light, Dark }
    public enum GridUnitType { Absolute, Star, Auto }
    public enum LayoutAlignment { Start, Center, End, Fill }
    public enum FlyoutDisplayOptions { AsSingleItem, AsMultipleItems }
    [Flags]
    public enum KeyboardFlags
    {
        CapitalizeSentence = 1, Spellcheck = 2, Suggestions = 4, CapitalizeWord = 8,
        CapitalizeCharacter = 16, CapitalizeNone = 32, All = -1
    }

    public struct Color : IEquatable<Color>
    {
        readonly double r, g, b, a;
        readonly bool isDefault;

        public Color(double r, double g, double b) : this(r, g, b, 1) { }
        public Color(double r, double g, double b, double a)
        {
            this.r = Clamp(r); this.g = Clamp(g); this.b = Clamp(b); this.a = Clamp(a); isDefault = false;
        }
        Color(bool isDefault) { r = g = b = a = -1; this.isDefault = isDefault; }

        static double Clamp(double v) => v < 0 ? 0 : v > 1 ? 1 : v;

        public double R => r;
        public double G => g;
        public double B => b;
        public double A => a;
        public bool IsDefault => isDefault;

        /// <summary>
        /// Only these four named colours exist here, so Color.Parse rejects names such as Red that
        /// Xamarin.Forms defines as Color fields.
        /// </summary>
        public static readonly Color Default = new Color(true);
        public static readonly Color Transparent = new Color(1, 1, 1, 0);
        public static readonly Color Yellow = FromHex("#FFFF00");
        public static readonly Color WhiteSmoke = FromHex("#F5F5F5");

        public static Color FromHex(string hex)
        {
            string h = (hex ?? "").Trim().TrimStart('#');
            if (h.Length == 3 || h.Length == 4)
                h = string.Concat(h.Select(c => new string(c, 2)));
            // A string whose digit count is not 3, 4, 6 or 8 throws FormatException here, where
            // Xamarin.Forms returns Color.Default for it.
            if (h.Length != 6 && h.Length != 8)
                throw new FormatException($"\"{hex}\" is not a colour in hex form");
            uint v = uint.Parse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            double A = h.Length == 8 ? (v >> 24 & 0xFF) / 255.0 : 1;
            return new Color((v >> 16 & 0xFF) / 255.0, (v >> 8 & 0xFF) / 255.0, (v & 0xFF) / 255.0, A);
        }

        internal static Color Parse(string s)
        {
            s = s.Trim();
            if (s.StartsWith("#")) return FromHex(s);
            if (s.StartsWith("Color.", StringComparison.Ordinal)) s = s.Substring(6);
            var f = typeof(Color).GetFields(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(x => x.FieldType == typeof(Color) && string.Equals(x.Name, s, StringComparison.OrdinalIgnoreCase));
            if (f != null) return (Color)f.GetValue(null);
            throw new FormatException($"\"{s}\" is not a colour");
        }

        static int B255(double v) => (int)Math.Round(v * 255);

        /// <summary>
        /// Gives #RRGGBB, or #AARRGGBB when not opaque, where Xamarin.Forms prints the A, R, G, B,
        /// hue, saturation and luminosity in brackets.
        /// </summary>
        public override string ToString()
        {
            if (isDefault) return "Default";
            return a >= 1 ? $"#{B255(r):X2}{B255(g):X2}{B255(b):X2}" : $"#{B255(a):X2}{B255(r):X2}{B255(g):X2}{B255(b):X2}";
        }

        public bool Equals(Color o) => isDefault == o.isDefault && r == o.r && g == o.g && b == o.b && a == o.a;
        public override bool Equals(object obj) => obj is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a, isDefault);
        public static bool operator ==(Color x, Color y) => x.Equals(y);
        public static bool operator !=(Color x, Color y) => !x.Equals(y);
    }

    public struct Thickness : IEquatable<Thickness>
    {
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }

        public Thickness(double uniformSize) : this(uniformSize, uniformSize, uniformSize, uniformSize) { }
        public Thickness(double horizontalSize, double verticalSize) : this(horizontalSize, verticalSize, horizontalSize, verticalSize) { }
        public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }

        public static implicit operator Thickness(double uniformSize) => new Thickness(uniformSize);

        internal static Thickness Parse(string s)
        {
            var p = s.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            return p.Length switch
            {
                1 => new Thickness(p[0]),
                2 => new Thickness(p[0], p[1]),
                4 => new Thickness(p[0], p[1], p[2], p[3]),
                _ => throw new FormatException($"\"{s}\" is not a Thickness")
            };
        }

        public bool Equals(Thickness o) => Left == o.Left && Top == o.Top && Right == o.Right && Bottom == o.Bottom;
        public override bool Equals(object obj) => obj is Thickness t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(Left, Top, Right, Bottom);
        public override string ToString() => FormattableString.Invariant($"{Left},{Top},{Right},{Bottom}");
    }

    public struct LayoutOptions : IEquatable<LayoutOptions>
    {
        public LayoutOptions(LayoutAlignment alignment, bool expands) { Alignment = alignment; Expands = expands; }
        public LayoutAlignment Alignment { get; set; }
        public bool Expands { get; set; }

        public static readonly LayoutOptions Start = new LayoutOptions(LayoutAlignment.Start, false);
        public static readonly LayoutOptions Center = new LayoutOptions(LayoutAlignment.Center, false);
        public static readonly LayoutOptions End = new LayoutOptions(LayoutAlignment.End, false);
        public static readonly LayoutOptions Fill = new LayoutOptions(LayoutAlignment.Fill, false);
        public static readonly LayoutOptions StartAndExpand = new LayoutOptions(LayoutAlignment.Start, true);
        public static readonly LayoutOptions CenterAndExpand = new LayoutOptions(LayoutAlignment.Center, true);
        public static readonly LayoutOptions EndAndExpand = new LayoutOptions(LayoutAlignment.End, true);
        public static readonly LayoutOptions FillAndExpand = new LayoutOptions(LayoutAlignment.Fill, true);

        internal static LayoutOptions Parse(string s)
        {
            s = s.Trim();
            if (s.StartsWith("LayoutOptions.", StringComparison.Ordinal)) s = s.Substring(14);
            var f = typeof(LayoutOptions).GetField(s, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase)
                    ?? throw new FormatException($"\"{s}\" is not a LayoutOptions");
            return (LayoutOptions)f.GetValue(null);
        }

        public bool Equals(LayoutOptions o) => Alignment == o.Alignment && Expands == o.Expands;
        public override bool Equals(object obj) => obj is LayoutOptions l && Equals(l);
        public override int GetHashCode() => HashCode.Combine(Alignment, Expands);
        public override string ToString() => Alignment + (Expands ? "AndExpand" : "");
    }

    public struct GridLength : IEquatable<GridLength>
    {
        public GridLength(double value) : this(value, GridUnitType.Absolute) { }
        /// <summary>
        /// Negative or NaN values are accepted here, whereas the Xamarin.Forms constructor throws
        /// ArgumentException for them.
        /// </summary>
        public GridLength(double value, GridUnitType type) { Value = value; GridUnitType = type; }
        public double Value { get; }
        public GridUnitType GridUnitType { get; }
        public bool IsAuto => GridUnitType == GridUnitType.Auto;
        public bool IsStar => GridUnitType == GridUnitType.Star;

        public static readonly GridLength Auto = new GridLength(1, GridUnitType.Auto);
        public static readonly GridLength Star = new GridLength(1, GridUnitType.Star);
        public static implicit operator GridLength(double absoluteValue) => new GridLength(absoluteValue);

        internal static GridLength Parse(string s)
        {
            s = s.Trim();
            if (string.Equals(s, "Auto", StringComparison.OrdinalIgnoreCase)) return Auto;
            if (s == "*") return Star;
            if (s.EndsWith("*")) return new GridLength(double.Parse(s.TrimEnd('*'), CultureInfo.InvariantCulture), GridUnitType.Star);
            return new GridLength(double.Parse(s, CultureInfo.InvariantCulture));
        }

        public bool Equals(GridLength o) => Value == o.Value && GridUnitType == o.GridUnitType;
        public override bool Equals(object obj) => obj is GridLength g && Equals(g);
        public override int GetHashCode() => HashCode.Combine(Value, GridUnitType);
        /// <summary>
        /// Prints Auto, * or text such as 2* here, where Xamarin.Forms prints the value and the
        /// unit type joined by a dot.
        /// </summary>
        public override string ToString() => IsAuto ? "Auto" : IsStar ? (Value == 1 ? "*" : FormattableString.Invariant($"{Value}*")) : Value.ToString(CultureInfo.InvariantCulture);
    }

    public sealed class RowDefinition { public GridLength Height { get; set; } = GridLength.Star; }
    public sealed class ColumnDefinition { public GridLength Width { get; set; } = GridLength.Star; }
    public sealed class RowDefinitionCollection : List<RowDefinition> { }
    public sealed class ColumnDefinitionCollection : List<ColumnDefinition> { }

    public abstract class TypeConverter
    {
        public abstract object ConvertFromInvariantString(string value);
    }

    public sealed class RowDefinitionCollectionTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var c = new RowDefinitionCollection();
            foreach (var p in value.Split(',')) c.Add(new RowDefinition { Height = GridLength.Parse(p) });
            return c;
        }
    }

    public sealed class ColumnDefinitionCollectionTypeConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            var c = new ColumnDefinitionCollection();
            foreach (var p in value.Split(',')) c.Add(new ColumnDefinition { Width = GridLength.Parse(p) });
            return c;
        }
    }

    public class Keyboard
    {
        readonly string name;
        internal Keyboard(string name) { this.name = name; }
        public static Keyboard Default { get; } = new Keyboard("Default");
        public static Keyboard Plain { get; } = new Keyboard("Plain");
        public static Keyboard Numeric { get; } = new Keyboard("Numeric");
        public static Keyboard Telephone { get; } = new Keyboard("Telephone");
        public static Keyboard Create(KeyboardFlags flags) => new Keyboard("Custom(" + flags + ")");
        public override string ToString() => name;

        /// <summary>
        /// Only Default, Plain, Numeric and Telephone exist here, so names that Xamarin.Forms
        /// defines, such as Email, Text, Url or Chat, throw FormatException.
        /// </summary>
        internal static Keyboard Parse(string s) =>
            (Keyboard)(typeof(Keyboard).GetProperty(s.Trim(), BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase)
                       ?? throw new FormatException($"\"{s}\" is not a Keyboard")).GetValue(null);
    }

    public abstract class ImageSource
    {
        /// <summary>
        /// Every string becomes a FileImageSource here, where Xamarin.Forms turns an absolute
        /// non-file URI into a UriImageSource.
        /// </summary>
        public static implicit operator ImageSource(string source) => source == null ? null : new FileImageSource { File = source };
    }

    public sealed class FileImageSource : ImageSource
    {
        public string File { get; set; }
        public override string ToString() => File;
    }

    public abstract class Brush { }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush() { }
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get; set; }
        public override string ToString() => Color.ToString();
    }

    /// <summary>Conversions from XAML text and between bound values (what Xamarin's type converters do).</summary>
    internal static class Conv
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        internal static object FromString(string s, Type t)
        {
            if (t == typeof(string) || t == typeof(object)) return s;
            var under = Nullable.GetUnderlyingType(t);
            if (under != null) return string.IsNullOrWhiteSpace(s) ? null : FromString(s, under);
            s = s.Trim();
            if (t == typeof(bool)) return bool.Parse(s);
            if (t.IsEnum) return Enum.Parse(t, s, true);
            if (t == typeof(double)) return NamedOrDouble(s);
            if (t == typeof(float)) return (float)NamedOrDouble(s);
            if (t == typeof(decimal)) return decimal.Parse(s, Inv);
            if (t == typeof(int)) return int.Parse(s, Inv);
            if (t == typeof(long)) return long.Parse(s, Inv);
            if (t == typeof(short)) return short.Parse(s, Inv);
            if (t == typeof(byte)) return byte.Parse(s, Inv);
            if (t == typeof(uint)) return uint.Parse(s, Inv);
            if (t == typeof(Color)) return Color.Parse(s);
            if (t == typeof(Thickness)) return Thickness.Parse(s);
            if (t == typeof(LayoutOptions)) return LayoutOptions.Parse(s);
            if (t == typeof(GridLength)) return GridLength.Parse(s);
            if (t == typeof(RowDefinitionCollection)) return new RowDefinitionCollectionTypeConverter().ConvertFromInvariantString(s);
            if (t == typeof(ColumnDefinitionCollection)) return new ColumnDefinitionCollectionTypeConverter().ConvertFromInvariantString(s);
            // As with the implicit operator, a URL string gives a FileImageSource here.
            if (typeof(ImageSource).IsAssignableFrom(t)) return new FileImageSource { File = s };
            if (typeof(Brush).IsAssignableFrom(t)) return new SolidColorBrush(Color.Parse(s));
            if (t == typeof(Keyboard)) return Keyboard.Parse(s);
            if (t == typeof(TimeSpan)) return TimeSpan.Parse(s, Inv);
            if (t == typeof(Uri)) return new Uri(s, UriKind.RelativeOrAbsolute);
            if (t == typeof(ShellNavigationState)) return new ShellNavigationState(s);
            if (t.IsAssignableFrom(typeof(List<string>))) return s.Split(',').Select(x => x.Trim()).ToList();
            throw new FormatException($"Cannot convert \"{s}\" to {t.Name}");
        }

        static double NamedOrDouble(string s)
        {
            if (double.TryParse(s, NumberStyles.Float, Inv, out double d)) return d;
            if (Enum.TryParse(s, true, out NamedSize n)) return Device.GetNamedSize(n, typeof(Label));
            throw new FormatException($"\"{s}\" is neither a number nor a named size");
        }

        internal static bool TryConvert(object v, Type t, out object result)
        {
            try { result = Convert(v, t); return true; }
            catch (Exception) { result = null; return false; }
        }

        internal static object Convert(object v, Type t)
        {
            if (v is IOnPlatform p) v = p.ValueForPlatform;
            if (v == null) return t.IsValueType && Nullable.GetUnderlyingType(t) == null ? Activator.CreateInstance(t) : null;
            if (t.IsInstanceOfType(v)) return v;
            if (v is string s) return FromString(s, t);
            if (t == typeof(string)) return v is IFormattable f ? f.ToString(null, Inv) : v.ToString();
            var u = Nullable.GetUnderlyingType(t) ?? t;
            if (u.IsEnum) return Enum.ToObject(u, System.Convert.ToInt64(v, Inv));
            if (v is Enum && u.IsPrimitive) return System.Convert.ChangeType(System.Convert.ToInt64(v, Inv), u, Inv);
            var op = FindImplicit(v.GetType(), u);
            if (op != null) return op.Invoke(null, new[] { v });
            if (v is Color c && typeof(Brush).IsAssignableFrom(u)) return new SolidColorBrush(c);
            if (v is IConvertible && typeof(IConvertible).IsAssignableFrom(u)) return System.Convert.ChangeType(v, u, Inv);
            throw new InvalidCastException($"Cannot convert {v.GetType().Name} \"{v}\" to {t.Name}");
        }

        internal static MethodInfo FindImplicit(Type from, Type to) =>
            to.GetMethods(BindingFlags.Public | BindingFlags.Static).Concat(from.GetMethods(BindingFlags.Public | BindingFlags.Static))
              .FirstOrDefault(m => m.Name == "op_Implicit" && m.ReturnType == to
                                   && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.IsAssignableFrom(from));

        internal static Type ItemType(IList list)
        {
            var it = list.GetType().GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IList<>));
            return it?.GetGenericArguments()[0] ?? typeof(object);
        }
    }
}
