/*
 * Flips a bound Visibility, so that one element appears exactly when another is collapsed. Binding
 * back is not supported.
 */
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Data;

namespace ThunderboltControlApp.Converters
{
    // https://docs.microsoft.com/en-us/windows/uwp/style/data-binding-in-depth#element-visibility
    public sealed class InvertVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            // Only a Visibility target is accepted, and any other target type throws. The source
            // must also be a Visibility, or unboxing fails.
            if (targetType == typeof(Visibility))
            {
                return ((Visibility)value) == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            }

            throw new InvalidOperationException("Converter can only convert to value of type Visibility!");
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language) => throw new NotImplementedException();
    }
}
