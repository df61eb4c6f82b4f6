/*
 * Maps a bound bool to Visibility: true gives Visible, false gives Collapsed. A null or non-bool
 * value makes the cast throw.
 */
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Data;

namespace ThunderboltControlApp.Converters
{
    internal sealed class BoolToVisible : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string culture) =>
           !(bool)value ? Visibility.Collapsed : Visibility.Visible;

        public object ConvertBack(object value, Type targetType, object parameter, string culture) => throw new NotImplementedException();
    }
}
