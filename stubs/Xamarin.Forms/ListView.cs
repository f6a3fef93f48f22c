// Stand-in for Xamarin.Forms (not served here): ListView with rows made from its ItemTemplate
// (each row's BindingContext is its item), following ObservableCollection changes; cells and DataTemplate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Xamarin.Forms
{
    public class DataTemplate
    {
        readonly Func<object> load;

        public DataTemplate(Func<object> loadTemplate) { load = loadTemplate ?? throw new ArgumentNullException(nameof(loadTemplate)); }
        public DataTemplate(Type type) : this(() => Activator.CreateInstance(type)) { Type = type; }

        internal Type Type { get; }
        public object CreateContent() => load();
    }

    public abstract class Cell : Element { }

    [ContentProperty("View")]
    public class ViewCell : Cell
    {
        View view;
        public View View
        {
            get => view;
            set
            {
                if (view != null) view.Parent = null;
                view = value;
                if (view != null) view.Parent = this;
            }
        }

        internal override IEnumerable<Element> LogicalChildren => view == null ? Enumerable.Empty<Element>() : new Element[] { view };
    }

    public sealed class SelectedItemChangedEventArgs : EventArgs
    {
        public SelectedItemChangedEventArgs(object selectedItem, int selectedItemIndex) { SelectedItem = selectedItem; SelectedItemIndex = selectedItemIndex; }
        public object SelectedItem { get; }
        public int SelectedItemIndex { get; }
    }

    public class ListView : View
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(ListView),
            changed: (b, o, n) => ((ListView)b).OnItemsSourceChanged(o as IEnumerable, n as IEnumerable));
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(ListView),
            changed: (b, o, n) => ((ListView)b).Invalidate(true));
        public static readonly BindableProperty HeaderProperty = BindableProperty.Create(nameof(Header), typeof(object), typeof(ListView),
            changed: (b, o, n) => { if (o is Element oe) oe.Parent = null; if (n is Element ne) ne.Parent = (Element)b; });
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(ListView), null, BindingMode.OneWayToSource,
            (b, o, n) => ((ListView)b).OnSelectedItemChanged(n));
        public static readonly BindableProperty HasUnevenRowsProperty = BindableProperty.Create(nameof(HasUnevenRows), typeof(bool), typeof(ListView));
        public static readonly BindableProperty SeparatorVisibilityProperty = BindableProperty.Create(nameof(SeparatorVisibility), typeof(SeparatorVisibility), typeof(ListView));

        List<(object Item, Cell Cell)> rows = new List<(object, Cell)>();
        volatile bool dirty = true;
        bool rebuildAll;

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }
        public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        public bool HasUnevenRows { get => (bool)GetValue(HasUnevenRowsProperty); set => SetValue(HasUnevenRowsProperty, value); }
        public SeparatorVisibility SeparatorVisibility { get => (SeparatorVisibility)GetValue(SeparatorVisibilityProperty); set => SetValue(SeparatorVisibilityProperty, value); }

        public event EventHandler<SelectedItemChangedEventArgs> ItemSelected;
        internal Delegate ItemSelectedHandlers => ItemSelected;

        void OnItemsSourceChanged(IEnumerable oldSource, IEnumerable newSource)
        {
            if (oldSource is INotifyCollectionChanged o) o.CollectionChanged -= OnCollectionChanged;
            if (newSource is INotifyCollectionChanged n) n.CollectionChanged += OnCollectionChanged;
            Invalidate(false);
        }

        void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => Invalidate(false);

        void Invalidate(bool all)
        {
            rebuildAll |= all;
            dirty = true;
        }

        void OnSelectedItemChanged(object item)
        {
            int index = item == null ? -1 : Rows.ToList().FindIndex(r => Equals(r.Item, item));
            ItemSelected?.Invoke(this, new SelectedItemChangedEventArgs(item, index));
        }

        /// <summary>The rows, made from ItemTemplate; a row already made for an item is kept.</summary>
        internal IReadOnlyList<(object Item, Cell Cell)> Rows
        {
            get
            {
                if (dirty) Rebuild();
                return rows;
            }
        }

        void Rebuild()
        {
            dirty = false;
            List<object> items = null;
            for (int attempt = 0; items == null; attempt++)
            {
                try { items = ItemsSource?.Cast<object>().ToList() ?? new List<object>(); }
                catch (InvalidOperationException) when (attempt < 5) { }   // changed by another thread meanwhile
            }
            var old = rebuildAll ? new List<(object Item, Cell Cell)>() : rows;
            rebuildAll = false;
            var next = new List<(object, Cell)>();
            foreach (var item in items)
            {
                int i = old.FindIndex(r => ReferenceEquals(r.Item, item));
                Cell cell;
                if (i >= 0) { cell = old[i].Cell; old.RemoveAt(i); }
                else cell = MakeCell(item);
                next.Add((item, cell));
            }
            foreach (var r in old) r.Cell.Parent = null;
            rows = next;
        }

        Cell MakeCell(object item)
        {
            var made = ItemTemplate?.CreateContent();
            // With no ItemTemplate, a row here is a ViewCell holding a Label that shows the item's
            // ToString text. Xamarin.Forms makes a TextCell with that text instead.
            var cell = made as Cell ?? new ViewCell { View = made as View ?? new Label { Text = item?.ToString() } };
            cell.BindingContext = item;
            cell.Parent = this;
            return cell;
        }

        internal override IEnumerable<Element> LogicalChildren => Header is Element h ? new[] { h } : Enumerable.Empty<Element>();
    }
}
