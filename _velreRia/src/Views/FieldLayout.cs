/*
 * Stacks field views vertically with thin separator rows between them, filled either by hand
 * through AddItem and RemoveItem or from a bound ItemsSource. When ItemsSource is replaced, the
 * old collection's change event is detached before the value changes and the new one's is attached
 * after, and every change rebuilds all children through CreateViewForItem. RemoveItem and
 * ShowHideSeparatorsItems tell separators from fields only by their FieldSeparatorView type.
 */
using _velreRia.ViewModels;
using System;
using System.Collections;
using System.Collections.Specialized;
using Xamarin.Forms;

namespace _velreRia.Views
{
    public class FieldLayout : StackLayout
    {
        public static readonly BindableProperty SelectedItemProperty =
            BindableProperty.Create(propertyName: "SelectedItem",
            returnType: typeof(object),
            declaringType: typeof(FieldLayout),
            defaultValue: default(object),
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: OnSelectedItemPropertyChanged,
            propertyChanging: OnSelectedItemChanging);

        public bool AddSeparator { get; set; } = true;

        public FieldLayout()
        {
            // Two units between rows; padding is 5 left, 0 top, 10 right, 10 bottom.
            Spacing = 2;
            Padding = new Thickness(5, 0, 10, 10);
        }

        protected virtual void OnTappedCallback(View view)
        {
            // Only BaseField views play the touch animation; any other view is ignored.
            var field = view as BaseField;
            if (field != null)
                field.AnimateTouch();
        }

        public bool EnableSelection { get; set; }

        public void AddItem(View item, bool addSeparator = true)
        {
            // The first child gets no separator: with [A] present, adding B gives [A, separator,
            // B].
            if (addSeparator && Children.Count > 0)
            {
                Children.Add(new FieldSeparatorView());
            }

            Children.Add(item);
        }

        public void RemoveItem(View item)
        {
            var index = Children.IndexOf(item);
            if (index == -1)
                return;

            Children.RemoveAt(index);

            // Also drops the separator that followed the removed item, or the one before a removed
            // last item.
            if (Children.Count > index)
            {
                if (Children[index] is FieldSeparatorView)
                {
                    // Removing B at index 2 from [A, sep, B, sep, C] shifts the following
                    // separator into index 2, which this removes.
                    Children.RemoveAt(index);
                }
            }
            else if (index > 0 && Children[index - 1] is FieldSeparatorView)
            {
                // Removing B at index 2 from [A, sep, B] leaves two children, so this branch
                // removes the separator at index 1 and leaves [A].
                Children.RemoveAt(index - 1);
            }
        }

        public void ShowHideSeparatorsItems()
        {
            // Each field followed by a separator decides that separator's visibility; the loop
            // stops one short of the end because the last child has nothing after it.
            for (int i = 0; i < Children.Count - 1; i++)
            {
                var child = Children[i];
                if (child is FieldSeparatorView)
                    continue;

                var next = Children[i + 1];
                if (next is FieldSeparatorView)
                {

                    var hideSeparator = true;
                    // Any visible field anywhere after the separator keeps it, not only the
                    // adjacent one.
                    for (int j = i+1; j < Children.Count; j++)
                    {
                        var subchild = Children[j];
                        if (subchild is FieldSeparatorView)
                            continue;

                        if (subchild.IsVisible)
                            hideSeparator = false;
                    }

                    // In [A, sep, B, sep, C] with B hidden, the first separator stays because C is
                    // visible and the second hides because B is hidden, so one line shows between
                    // A and C.
                    next.IsVisible = !hideSeparator && child.IsVisible;
                }
            }
        }

        public void Clear()
        {
            Children.Clear();
        }

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        static void OnSelectedItemPropertyChanged(BindableObject bindable, object oldvalue, object newvalue)
        {

        }

        static void OnSelectedItemChanging(BindableObject bindable, object oldvalue, object newvalue)
        {
            ((FieldLayout)bindable).OnSelectedItemChanging();
        }

        /// <summary>
        /// A new selection leaves the items source subscribed, so its changes still rebuild the
        /// children.
        /// </summary>
        public void OnSelectedItemChanging()
        {
        }


        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(propertyName: "ItemsSource",
            returnType: typeof(IEnumerable),
            declaringType: typeof(FieldLayout),
            defaultValue: null,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: OnItemsSourcePropertyChanged,
            propertyChanging: OnItemsSourcePropertyChanging);


        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }


        static void OnItemsSourcePropertyChanging(BindableObject bindable, object oldvalue, object newvalue)
        {
            ((FieldLayout)bindable).OnItemsSourceChanging();
        }

        public void OnItemsSourceChanging()
        {
            // Runs before the new value is stored, so ItemsSource is still the old collection here
            // and its handler is detached.
            if (ItemsSource != null)
            {
                if (ItemsSource is INotifyCollectionChanged incc)
                    incc.CollectionChanged -= ItemsSourceCollectionChanged;
            }
        }

        static void OnItemsSourcePropertyChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            ((FieldLayout)bindable).OnItemsSourceCollectionChanged();
        }


        public void OnItemsSourceCollectionChanged()
        {

            // Setting null only detaches; PopulateItems isn't called, so the current children
            // stay.
            if (ItemsSource != null)
            {
                if (ItemsSource is INotifyCollectionChanged incc)
                    incc.CollectionChanged += ItemsSourceCollectionChanged;
                // A source that doesn't raise change events is read once here and not again.
                PopulateItems();
            }
        }

        void ItemsSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            PopulateItems();
        }

        /// <summary>
        /// Must be set before a non-null ItemsSource is populated; it returns the view for one
        /// item, or null to skip that item.
        /// </summary>
        public Func<object, View> CreateViewForItem { get; set; }

        void PopulateItems()
        {
            // Clears first, so views added through AddItem are lost on every rebuild, and any
            // collection change, even a single add, rebuilds everything.
            Clear();

            if (ItemsSource is null)
                return;

            if (CreateViewForItem is null)
                throw new Exception("CreateViewForItem is not set");

            var first = true;

            foreach (var item in ItemsSource)
            {
                if (AddSeparator)
                {
                    if (!first)
                    {
                        Children.Add(new FieldSeparatorView());
                    }
                    // first is cleared per source item, so an item whose view comes back null
                    // still gets the separator added before it.
                    first = false;
                }

                var view = CreateViewForItem(item);
                if (view != null)
                {
                    // Each view binds to its own item, so its bindings resolve against that item.
                    view.BindingContext = item;
                    Children.Add(view);
                }

            }
        }

    }
}
