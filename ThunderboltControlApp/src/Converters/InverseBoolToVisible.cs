/*
 * Turns a boolean into a visibility the inverse way: true collapses the element, false shows it.
 */
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Data;

namespace ThunderboltControlApp.Converters
{
    sealed class InverseBoolToVisible : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string culture)
        {
            // A null or non-boolean value makes this cast throw.
            return ((bool)value) ? Visibility.Collapsed : Visibility.Visible;
        }
        public object ConvertBack(object value, Type targetType, object parameter, string culture)
        {
            // Only one-way bindings can use this converter.
            throw new NotSupportedException();
        }
    }
}
