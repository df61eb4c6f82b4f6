/*
 * Shows an element whenever the bound value is non-null, whatever its type. Empty strings or
 * collections still count as present.
 */
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Data;

namespace ThunderboltControlApp.Converters
{
    internal sealed class ObjectExistsToVisible : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string culture) =>
           value == null ? Visibility.Collapsed : Visibility.Visible;

        public object ConvertBack(object value, Type targetType, object parameter, string culture) => throw new NotImplementedException();
    }
}
