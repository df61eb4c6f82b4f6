// Stand-in of the Windows.UI.Xaml controls the app's code-behind and named XAML elements use.
// No layout, drawing or data binding: each control is a plain object with the properties the
// code sets and reads (Content, Text, IsEnabled, Items, ItemsSource, SelectedIndex, ...).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Media;

namespace Windows.UI.Xaml.Controls
{
    public class Control : FrameworkElement
    {
        public bool IsEnabled { get; set; } = true;
    }

    public class ContentControl : Control
    {
        public object Content { get; set; }
    }

    public class UserControl : Control
    {
    }

    public class Button : ButtonBase
    {
    }

    public class HyperlinkButton : ButtonBase
    {
    }

    public sealed class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = "";
    }

    public sealed class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
    }

    public class Panel : FrameworkElement
    {
    }

    public sealed class StackPanel : Panel
    {
    }

    public sealed class Grid : Panel
    {
    }

    public sealed class RowDefinition : DependencyObject
    {
    }

    public sealed class Border : FrameworkElement
    {
    }

    /// <summary>The items of an ItemsControl that has no ItemsSource.</summary>
    public sealed class ItemCollection : ObservableCollection<object>
    {
    }

    public class ItemsControl : Control
    {
        /// <summary>
        /// In this stub Items stays its own list after ItemsSource is set. In Windows, Items then
        /// reflects the ItemsSource's items instead.
        /// </summary>
        public ItemCollection Items { get; } = new ItemCollection();

        public object ItemsSource { get; set; }

        /// <summary>The items shown: ItemsSource's when set, else Items.</summary>
        internal IList ShownItems => ItemsSource as IList ?? Items;
    }

    public class ListViewBase : Selector
    {
    }

    public class ListView : ListViewBase
    {
    }

    public class ComboBox : Selector
    {
    }

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(IList<object> removedItems, IList<object> addedItems)
        {
            RemovedItems = removedItems;
            AddedItems = addedItems;
        }

        public IList<object> AddedItems { get; }

        public IList<object> RemovedItems { get; }
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public sealed class ItemClickEventArgs : RoutedEventArgs
    {
        public object ClickedItem { get; set; }
    }
}

namespace Windows.UI.Xaml.Controls.Primitives
{
    public class ButtonBase : ContentControl
    {
    }

    /// <summary>An ItemsControl with one selected item; SelectedIndex and SelectedItem follow each other.</summary>
    public class Selector : ItemsControl
    {
        private int _selectedIndex = -1;
        private object _selectedItem;

        public event SelectionChangedEventHandler SelectionChanged;

        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                var items = ShownItems;
                _Select(value >= 0 && value < items.Count ? value : -1, value >= 0 && value < items.Count ? items[value] : null);
            }
        }

        public object SelectedItem
        {
            get => _selectedItem;
            set
            {
                var index = value == null ? -1 : ShownItems.IndexOf(value);
                _Select(index, index < 0 ? null : value);
            }
        }

        private void _Select(int index, object item)
        {
            if (index == _selectedIndex && Equals(item, _selectedItem))
            {
                return;
            }
            var removed = _selectedItem == null ? new List<object>() : new List<object> { _selectedItem };
            var added = item == null ? new List<object>() : new List<object> { item };
            _selectedIndex = index;
            _selectedItem = item;
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(removed, added));
        }
    }
}
