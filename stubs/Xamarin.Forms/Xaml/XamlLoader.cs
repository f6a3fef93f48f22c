// Stand-in for Xamarin.Forms.Xaml (not served here): LoadFromXaml builds the element tree from the .xaml
// embedded by the build step (Xamarin.Forms.Xaml.targets), as Xamarin.Forms does when XAML is not precompiled:
// element types by xmlns, attributes through type conversion, events wired to the root object's methods,
// property elements, content properties, x:Name, x:Key, x:Static, x:String, x:TypeArguments, StaticResource,
// Binding, AppThemeBinding, OnPlatform, DataTemplate and custom markup extensions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace Xamarin.Forms.Xaml
{
    /// <summary>
    /// Load finds the embedded XAML named after the calling type, and Build and Fill walk its
    /// elements. Each element is resolved to a type by its xmlns and created. It then receives its
    /// attributes, then its property elements and then its content. Setter.Property and
    /// Style.TargetType are set before the other attributes because converting a Setter's Value and
    /// resolving its property both need them. The stack field holds the objects being filled, so a
    /// Setter finds its enclosing Style, and StaticResource searches the innermost dictionaries
    /// first, then the first object's resources, then the application's. Errors met while building
    /// an element come out as XamlParseException, carrying the resource name and the line position.
    /// </summary>
    public interface IMarkupExtension
    {
        object ProvideValue(IServiceProvider serviceProvider);
    }

    [Flags]
    public enum XamlCompilationOptions { Skip = 1, Compile = 2 }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class, Inherited = false)]
    public sealed class XamlCompilationAttribute : Attribute
    {
        public XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions) { XamlCompilationOptions = xamlCompilationOptions; }
        public XamlCompilationOptions XamlCompilationOptions { get; set; }
    }

    public class XamlParseException : Exception
    {
        public XamlParseException(string message) : base(message) { }
        public XamlParseException(string message, Exception innerException) : base(message, innerException) { }
    }

    public static class Extensions
    {
        public static TXaml LoadFromXaml<TXaml>(this TXaml view, Type callingType)
        {
            XamlLoader.Load(view, callingType);
            return view;
        }
    }

    internal sealed class XamlLoader
    {
        internal const string FormsNs = "http://xamarin.com/schemas/2014/forms";
        internal const string XNs = "http://schemas.microsoft.com/winfx/2009/xaml";
        static readonly XName XName_ = XName.Get("Name", XNs), XKey = XName.Get("Key", XNs), XTypeArguments = XName.Get("TypeArguments", XNs);
        static Dictionary<string, Type> formsTypes;

        readonly object root;
        readonly Assembly local;
        readonly string file;
        readonly Dictionary<string, object> names;
        readonly List<object> stack;

        XamlLoader(object root, Assembly local, string file, Dictionary<string, object> names, List<object> stack)
        {
            this.root = root; this.local = local; this.file = file; this.names = names; this.stack = stack;
        }

        internal static void Load(object view, Type callingType)
        {
            string resource = callingType.FullName + ".xaml";
            using var stream = callingType.Assembly.GetManifestResourceStream(resource)
                ?? throw new XamlParseException($"No XAML resource '{resource}' is embedded in {callingType.Assembly.GetName().Name}");
            var doc = XDocument.Load(stream, LoadOptions.SetLineInfo);
            var names = new Dictionary<string, object>();
            if (view is Element e) e.NameScope = names;
            new XamlLoader(view, callingType.Assembly, resource, names, new List<object>()).Fill(view, doc.Root);
        }

        Exception Fail(XObject at, string message)
        {
            var li = (IXmlLineInfo)at;
            return new XamlParseException(li != null && li.HasLineInfo() ? $"{file}({li.LineNumber},{li.LinePosition}): {message}" : $"{file}: {message}");
        }

        // ---------------------------------------------------------------- types

        static Dictionary<string, Type> FormsTypes
        {
            get
            {
                if (formsTypes != null) return formsTypes;
                var d = new Dictionary<string, Type>();
                var types = typeof(Element).Assembly.GetTypes()
                    .Where(t => t.IsPublic && (t.Namespace == "Xamarin.Forms" || t.Namespace == "Xamarin.Forms.Shapes"))
                    .OrderBy(t => t.IsGenericTypeDefinition);   // Layout before Layout<T>
                foreach (var t in types)
                    d.TryAdd(t.IsGenericTypeDefinition ? t.Name.Substring(0, t.Name.IndexOf('`')) : t.Name, t);
                return formsTypes = d;
            }
        }

        Type TryResolveType(string ns, string name)
        {
            if (ns == FormsNs) return FormsTypes.TryGetValue(name, out var t) ? t : null;
            // Only these x: type names resolve, so x:Reference and x:Array, which Xamarin.Forms
            // supports, fail both as elements and as markup extensions.
            if (ns == XNs)
                return name switch
                {
                    "String" => typeof(string), "Double" => typeof(double), "Int32" => typeof(int), "Boolean" => typeof(bool),
                    "Object" => typeof(object), "Single" => typeof(float), "Int64" => typeof(long), "TimeSpan" => typeof(TimeSpan),
                    _ => null
                };
            if (ns.StartsWith("clr-namespace:", StringComparison.Ordinal))
            {
                string clrNs = ns.Substring(14), asmName = null;
                int semi = clrNs.IndexOf(';');
                if (semi >= 0)
                {
                    string rest = clrNs.Substring(semi + 1).Trim();
                    clrNs = clrNs.Substring(0, semi);
                    if (rest.StartsWith("assembly=", StringComparison.Ordinal)) asmName = rest.Substring(9);
                }
                Assembly asm = local;
                if (!string.IsNullOrEmpty(asmName) && asmName != local.GetName().Name)
                {
                    if (asmName == "netstandard" || asmName == "mscorlib") asm = typeof(object).Assembly;
                    else asm = Assembly.Load(asmName);
                }
                return asm.GetType(clrNs + "." + name);
            }
            return null;
        }

        Type ResolveType(string ns, string name, XObject at) =>
            TryResolveType(ns, name) ?? throw Fail(at, $"Type {name} not found in xmlns {ns}");

        (string ns, string name) Split(XElement scope, string qname, XObject at)
        {
            int colon = qname.IndexOf(':');
            if (colon < 0) return (scope.GetDefaultNamespace().NamespaceName, qname);
            string prefix = qname.Substring(0, colon);
            var ns = scope.GetNamespaceOfPrefix(prefix) ?? throw Fail(at, $"Undeclared xmlns prefix '{prefix}'");
            return (ns.NamespaceName, qname.Substring(colon + 1));
        }

        Type ResolveType(XElement scope, string qname, XObject at)
        {
            var (ns, name) = Split(scope, qname.Trim(), at);
            return ResolveType(ns, name, at);
        }

        object ResolveStatic(XElement scope, string member, XObject at)
        {
            var (ns, name) = Split(scope, member.Trim(), at);
            int dot = name.LastIndexOf('.');
            if (dot < 0) throw Fail(at, $"x:Static needs Type.Member, not '{member}'");
            var type = ResolveType(ns, name.Substring(0, dot), at);
            string m = name.Substring(dot + 1);
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy;
            var f = type.GetField(m, flags);
            if (f != null) return f.GetValue(null);
            var p = type.GetProperty(m, flags);
            if (p != null) return p.GetValue(null);
            throw Fail(at, $"x:Static: {type.Name} has no static member {m}");
        }

        static BindableProperty FindBindable(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
                if (t.GetField(name + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly) is FieldInfo f
                    && f.FieldType == typeof(BindableProperty))
                    return (BindableProperty)f.GetValue(null);
            return null;
        }

        static PropertyInfo FindClr(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
                if (t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly) is PropertyInfo p)
                    return p;
            return null;
        }

        /// <summary>Setter Property="Name" or "Owner.Name", against the TargetType of the Style being built.</summary>
        BindableProperty ResolveSetterProperty(XElement scope, string text, XObject at)
        {
            int dot = text.LastIndexOf('.');
            Type owner = dot >= 0 ? ResolveType(scope, text.Substring(0, dot), at)
                                  : stack.OfType<Style>().LastOrDefault()?.TargetType ?? throw Fail(at, $"Setter '{text}' is not inside a Style with a TargetType");
            return FindBindable(owner, dot >= 0 ? text.Substring(dot + 1) : text)
                   ?? throw Fail(at, $"No bindable property {text} on {owner.Name}");
        }

        // ---------------------------------------------------------------- elements

        object Build(XElement el)
        {
            string ns = el.Name.NamespaceName, name = el.Name.LocalName;
            try
            {
                if (ns == XNs)
                {
                    switch (name)
                    {
                        case "Static": return ResolveStatic(el, (string)el.Attribute("Member") ?? throw Fail(el, "x:Static needs Member"), el);
                        case "Null": return null;
                        case "Type": return ResolveType(el, (string)el.Attribute("TypeName") ?? throw Fail(el, "x:Type needs TypeName"), el);
                    }
                }
                var type = ResolveType(ns, name, el);
                var typeArgs = (string)el.Attribute(XTypeArguments);
                if (typeArgs != null)
                    type = type.MakeGenericType(typeArgs.Split(',').Select(a => ResolveType(el, a, el)).ToArray());
                if (type == typeof(DataTemplate)) return BuildTemplate(el);
                if (type == typeof(string) || type.IsValueType) return Convert(el.Value.Trim(), type, el, el);

                object obj;
                // Every object comes from its parameterless constructor, public or not.
                // x:Arguments and x:FactoryMethod, which Xamarin.Forms uses to call another
                // constructor or a factory method, are not read here.
                try { obj = Activator.CreateInstance(type, nonPublic: true); }
                catch (TargetInvocationException tie) when (tie.InnerException != null)
                {
                    throw new XamlParseException($"{Where(el)}: {type.Name}(): {tie.InnerException.Message}", tie.InnerException);
                }
                Fill(obj, el);
                // Markup extensions receive a null service provider here. Xamarin.Forms passes one
                // that offers the target object and property and type resolution, so an extension
                // that asks for those services gets nothing.
                return obj is IMarkupExtension me ? me.ProvideValue(null) : obj;
            }
            catch (XamlParseException) { throw; }
            catch (TargetInvocationException tie) when (tie.InnerException != null)
            {
                throw new XamlParseException($"{Where(el)}: {tie.InnerException.Message}", tie.InnerException);
            }
            catch (Exception ex) { throw new XamlParseException($"{Where(el)}: {ex.Message}", ex); }
        }

        string Where(XObject at)
        {
            var li = (IXmlLineInfo)at;
            return li.HasLineInfo() ? $"{file}({li.LineNumber},{li.LinePosition})" : file;
        }

        /// <summary>A DataTemplate is built each time content is made from it, with its own name scope.</summary>
        DataTemplate BuildTemplate(XElement el)
        {
            var body = el.Elements().ToList();
            if (body.Count != 1) throw Fail(el, "A DataTemplate holds exactly one element");
            var outer = stack.ToList();
            return new DataTemplate(() =>
            {
                var scope = new Dictionary<string, object>();
                var made = new XamlLoader(root, local, file, scope, new List<object>(outer)).Build(body[0]);
                if (made is Element e) e.NameScope = scope;
                return made;
            });
        }

        void Fill(object obj, XElement el)
        {
            stack.Add(obj);
            try
            {
                var xname = (string)el.Attribute(XName_);
                if (xname != null) RegisterName(xname, obj, el);

                IEnumerable<XAttribute> attributes = el.Attributes().Where(a => !a.IsNamespaceDeclaration);
                if (obj is Setter) attributes = attributes.OrderBy(a => a.Name.LocalName == "Property" ? 0 : 1);
                if (obj is Style) attributes = attributes.OrderBy(a => a.Name.LocalName == "TargetType" ? 0 : 1);
                foreach (var a in attributes.ToList()) SetAttribute(obj, el, a);

                var content = new List<XElement>();
                foreach (var child in el.Elements())
                {
                    string ln = child.Name.LocalName;
                    int dot = ln.IndexOf('.');
                    if (dot > 0) PropertyElement(obj, child, ln.Substring(0, dot), ln.Substring(dot + 1));
                    else content.Add(child);
                }
                if (content.Count > 0) Content(obj, el, content);
                else if (!el.HasElements && el.Value.Trim().Length > 0)
                    throw Fail(el, $"{obj.GetType().Name} does not take text content");
            }
            finally { stack.RemoveAt(stack.Count - 1); }
        }

        void RegisterName(string name, object obj, XObject at)
        {
            if (names.ContainsKey(name)) throw Fail(at, $"x:Name '{name}' is used twice");
            names[name] = obj;
            if (obj is Element e) e.XName = name;
            else if (obj.GetType().GetProperty("Name") is PropertyInfo p && p.PropertyType == typeof(string) && p.CanWrite && p.GetValue(obj) == null)
                p.SetValue(obj, name);
        }

        void SetAttribute(object obj, XElement el, XAttribute a)
        {
            string ns = a.Name.NamespaceName, ln = a.Name.LocalName;
            if (ns == XNs) return;   // Name is registered, Key read by the dictionary; Class, DataType, TypeArguments need nothing here
            if (ns.Length > 0 && ns != FormsNs && !ns.StartsWith("clr-namespace:", StringComparison.Ordinal)) return;   // design-time namespaces
            int dot = ln.IndexOf('.');
            if (dot > 0)
            {
                var owner = ResolveType(ns.Length == 0 ? el.GetDefaultNamespace().NamespaceName : ns, ln.Substring(0, dot), a);
                var bp = FindBindable(owner, ln.Substring(dot + 1)) ?? throw Fail(a, $"No attached property {ln}");
                if (!(obj is BindableObject bo)) throw Fail(a, $"{ln} cannot be set on {obj.GetType().Name}");
                SetBindable(bo, bp, Value(a.Value, el, a), el, a);
                return;
            }
            var ev = obj.GetType().GetEvent(ln, BindingFlags.Public | BindingFlags.Instance);
            if (ev != null) { Wire(obj, ev, a.Value.Trim(), a); return; }
            SetMember(obj, el, ln, Value(a.Value, el, a), a);
        }

        /// <summary>Event handlers are methods of the root object (the x:Class); a missing one is an error.</summary>
        void Wire(object obj, EventInfo ev, string method, XObject at)
        {
            var rootType = root.GetType();
            for (var t = rootType; t != null; t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly).Where(m => m.Name == method))
                {
                    var d = Delegate.CreateDelegate(ev.EventHandlerType, root, m, false);
                    if (d != null) { ev.AddEventHandler(obj, d); return; }
                }
            throw Fail(at, $"No method {method} with a signature matching {ev.Name} ({ev.EventHandlerType.Name}) found on type {rootType.FullName}");
        }

        object Value(string text, XElement scope, XObject at)
        {
            if (text.StartsWith("{}", StringComparison.Ordinal)) return text.Substring(2);
            if (text.StartsWith("{", StringComparison.Ordinal))
            {
                int i = 0;
                return ParseExtension(text, ref i, scope, at);
            }
            return text;
        }

        void SetMember(object obj, XElement scope, string name, object value, XObject at)
        {
            var type = obj.GetType();
            if (obj is BindableObject bo && FindBindable(type, name) is BindableProperty bp)
            {
                SetBindable(bo, bp, value, scope, at);
                return;
            }
            var pi = FindClr(type, name) ?? throw Fail(at, $"No property, bindable property, or event found for '{name}' on {type.Name}");
            if (obj is Setter setter && name == nameof(Setter.Value))
            {
                if (setter.Property != null && !(value is BindingBase)) value = Convert(value, setter.Property.Type, scope, at);
            }
            else if (value is BindingBase) throw Fail(at, $"'{name}' on {type.Name} is not bindable");
            else value = Convert(value, pi.PropertyType, scope, at);
            if (pi.SetMethod == null) throw Fail(at, $"'{name}' on {type.Name} cannot be set");
            pi.SetValue(obj, value);
        }

        void SetBindable(BindableObject bo, BindableProperty bp, object value, XElement scope, XObject at)
        {
            if (value is BindingBase b) bo.SetBinding(bp, b);
            else bo.SetValue(bp, Convert(value, bp.Type, scope, at));
        }

        object Convert(object value, Type type, XElement scope, XObject at)
        {
            try
            {
                if (value is string s)
                {
                    if (type == typeof(Type)) return ResolveType(scope, s, at);
                    if (type == typeof(BindableProperty)) return ResolveSetterProperty(scope, s, at);
                    return Conv.FromString(s, type);
                }
                return Conv.Convert(value, type);
            }
            catch (XamlParseException) { throw; }
            catch (Exception ex) { throw Fail(at, $"Cannot convert \"{value}\" to {type.Name}: {ex.Message}"); }
        }

        // ---------------------------------------------------------------- child elements

        void PropertyElement(object obj, XElement child, string ownerName, string propName)
        {
            var owner = ResolveType(child.Name.NamespaceName, ownerName, child);
            if (owner.IsInstanceOfType(obj))
            {
                AssignProperty(obj, propName, child.Elements().ToList(), child);
                return;
            }
            var bp = FindBindable(owner, propName) ?? throw Fail(child, $"No attached property {ownerName}.{propName}");
            var kids = child.Elements().ToList();
            if (kids.Count != 1 || !(obj is BindableObject bo)) throw Fail(child, $"{ownerName}.{propName} takes one value");
            SetBindable(bo, bp, Build(kids[0]), child, child);
        }

        Type ElementType(XElement el) =>
            el.Name.NamespaceName == XNs && el.Name.LocalName == "Static" ? typeof(object) : TryResolveType(el.Name.NamespaceName, el.Name.LocalName);

        void Content(object obj, XElement el, List<XElement> kids)
        {
            if (obj is ResourceDictionary rd) { FillDictionary(rd, kids); return; }
            var cp = obj.GetType().GetCustomAttribute<ContentPropertyAttribute>(true)?.Name;
            if (cp == null && obj is IList list)
            {
                foreach (var k in kids) list.Add(Conv.Convert(Build(k), Conv.ItemType(list)));
                return;
            }
            if (cp == null) throw Fail(kids[0], $"{obj.GetType().Name} has no content property");
            AssignProperty(obj, cp, kids, el);
        }

        void AssignProperty(object obj, string propName, List<XElement> kids, XObject at)
        {
            var type = obj.GetType();
            var bp = obj is BindableObject ? FindBindable(type, propName) : null;
            var pi = FindClr(type, propName);
            if (bp == null && pi == null) throw Fail(at, $"No property {propName} on {type.Name}");
            var ptype = pi?.PropertyType ?? bp.Type;
            bool singleFits = kids.Count == 1 && ElementType(kids[0]) is Type kt && ptype.IsAssignableFrom(kt);

            if (!singleFits && typeof(ResourceDictionary).IsAssignableFrom(ptype))
            {
                FillDictionary((ResourceDictionary)pi.GetValue(obj), kids);
                return;
            }
            if (!singleFits && pi != null && pi.GetValue(obj) is IList list)
            {
                var itemType = Conv.ItemType(list);
                foreach (var k in kids) list.Add(Convert(Build(k), itemType, k, k));
                return;
            }
            if (kids.Count != 1) throw Fail(at, $"{type.Name}.{propName} takes one value, not {kids.Count}");
            var value = Build(kids[0]);
            if (bp != null) SetBindable((BindableObject)obj, bp, value, kids[0], kids[0]);
            else if (pi.SetMethod != null) pi.SetValue(obj, Convert(value, ptype, kids[0], kids[0]));
            else throw Fail(at, $"{type.Name}.{propName} cannot be set");
        }

        void FillDictionary(ResourceDictionary rd, List<XElement> kids)
        {
            stack.Add(rd);
            try
            {
                foreach (var k in kids)
                {
                    var key = (string)k.Attribute(XKey);
                    var value = Build(k);
                    if (key != null) rd.Add(key, value);
                    else if (value is Style s && s.Class != null) rd["Xamarin.Forms.StyleClass." + s.Class] = s;
                    else if (value is Style implicitStyle && implicitStyle.TargetType != null) rd.Add(implicitStyle);
                    else throw Fail(k, "A resource needs an x:Key");
                }
            }
            finally { stack.RemoveAt(stack.Count - 1); }
        }

        // ---------------------------------------------------------------- markup extensions

        object LookupResource(string key, XObject at)
        {
            for (int i = stack.Count - 1; i >= 0; i--)
            {
                object v = null;
                bool found = stack[i] switch
                {
                    ResourceDictionary rd => rd.TryGetValue(key, out v),
                    Element e when e.OwnResources != null => e.OwnResources.TryGetValue(key, out v),
                    _ => false
                };
                if (found) return v;
            }
            if (stack.Count > 0 && stack[0] is Element first && first.TryFindResource(key, out var up)) return up;
            if (Application.Current?.HasResources == true && Application.Current.Resources.TryGetValue(key, out var app)) return app;
            throw Fail(at, $"StaticResource not found for key {key}");
        }

        object ParseExtension(string s, ref int i, XElement scope, XObject at)
        {
            if (s[i] != '{') throw Fail(at, $"Bad markup extension '{s}'");
            i++;
            SkipWs(s, ref i);
            int start = i;
            while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != '}' && s[i] != ',') i++;
            string name = s.Substring(start, i - start);
            var positional = new List<object>();
            var named = new List<(string Key, object Value)>();
            SkipWs(s, ref i);
            while (i < s.Length && s[i] != '}')
            {
                if (s[i] == '{') positional.Add(ParseExtension(s, ref i, scope, at));
                else
                {
                    string token = ReadToken(s, ref i);
                    if (i < s.Length && s[i] == '=')
                    {
                        i++;
                        SkipWs(s, ref i);
                        object v = i < s.Length && s[i] == '{' ? ParseExtension(s, ref i, scope, at) : ReadToken(s, ref i);
                        named.Add((token.Trim(), v));
                    }
                    else positional.Add(token);
                }
                SkipWs(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; SkipWs(s, ref i); }
            }
            if (i >= s.Length) throw Fail(at, $"Unterminated markup extension '{s}'");
            i++;
            return Provide(name, positional, named, scope, at);
        }

        static void SkipWs(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        static string ReadToken(string s, ref int i)
        {
            var sb = new System.Text.StringBuilder();
            char quote = '\0';
            for (; i < s.Length; i++)
            {
                char c = s[i];
                if (quote != '\0')
                {
                    if (c == '\\' && i + 1 < s.Length) { sb.Append(s[++i]); continue; }
                    if (c == quote) { quote = '\0'; continue; }
                    sb.Append(c);
                    continue;
                }
                if (c == '\'' || c == '"') { quote = c; continue; }
                if (c == ',' || c == '}' || c == '=') break;
                sb.Append(c);
            }
            return sb.ToString().Trim();
        }

        object Provide(string qname, List<object> positional, List<(string Key, object Value)> named, XElement scope, XObject at)
        {
            object Arg(string key) => named.FirstOrDefault(n => n.Key == key).Value ?? (positional.Count > 0 ? positional[0] : null);
            object Named(string key) => named.FirstOrDefault(n => n.Key == key).Value;

            var (ns, name) = Split(scope, qname, at);
            if (ns == XNs)
            {
                switch (name)
                {
                    case "Static": return ResolveStatic(scope, (string)Arg("Member"), at);
                    case "Null": return null;
                    case "Type": return ResolveType(scope, (string)Arg("TypeName"), at);
                }
            }
            if (ns == FormsNs)
            {
                switch (name)
                {
                    case "StaticResource":
                    // DynamicResource is resolved once, like StaticResource, here; Xamarin.Forms
                    // keeps the property following later changes to the resource.
                    case "DynamicResource":
                        return LookupResource((string)Arg("Key"), at);
                    case "Binding":
                        var b = new Binding { Path = (string)Arg("Path") };
                        foreach (var (k, v) in named)
                        {
                            switch (k)
                            {
                                case "Path": break;
                                case "Mode": b.Mode = (BindingMode)Enum.Parse(typeof(BindingMode), (string)v, true); break;
                                case "Converter": b.Converter = v as IValueConverter ?? throw Fail(at, "Converter is not an IValueConverter"); break;
                                case "ConverterParameter": b.ConverterParameter = v; break;
                                case "StringFormat": b.StringFormat = (string)v; break;
                                case "Source": b.Source = v; break;
                                // Keys that Xamarin.Forms bindings accept, such as FallbackValue,
                                // TargetNullValue and UpdateSourceEventName, throw here.
                                default: throw Fail(at, $"Binding has no {k}");
                            }
                        }
                        return b;
                    case "AppThemeBinding":
                        return new AppThemeBinding { Light = Named("Light"), Dark = Named("Dark"), Default = Named("Default") ?? (positional.Count > 0 ? positional[0] : null) };
                    case "OnPlatform":
                        return named.FirstOrDefault(n => n.Key == Device.RuntimePlatform).Value ?? Named("Default");
                    case "DataTemplate":
                        return new DataTemplate(ResolveType(scope, (string)Arg("TypeName"), at));
                }
            }
            var type = TryResolveType(ns, name) ?? TryResolveType(ns, name + "Extension") ?? throw Fail(at, $"Markup extension {qname} not found");
            var ext = Activator.CreateInstance(type, nonPublic: true);
            // Positional arguments are dropped for these extensions, whereas Xamarin.Forms assigns
            // one to the extension's content property.
            foreach (var (k, v) in named) SetMember(ext, scope, k, v, at);
            return ext is IMarkupExtension me ? me.ProvideValue(null) : ext;
        }
    }
}
