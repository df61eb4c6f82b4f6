/*
 * Shows an element only when the bound collection has items: null or a zero Count gives Collapsed.
 * A non-null value that isn't an ICollection makes the Count access throw.
 */
using System;
using System.Collections;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Data;

namespace ThunderboltControlApp.Converters
{
    internal sealed class CollectionNotEmptyToVisible : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string culture) =>
           value == null ? Visibility.Collapsed :
           (value as ICollection).Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        public object ConvertBack(object value, Type targetType, object parameter, string culture) => throw new NotImplementedException();
    }
}
