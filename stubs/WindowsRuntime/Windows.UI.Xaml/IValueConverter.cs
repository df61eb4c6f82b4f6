// Stand-in of Windows.UI.Xaml.Data.IValueConverter, the interface of the app's binding converters
// (bindings themselves are not run by the stand-in; tests call the converters directly).
using System;

namespace Windows.UI.Xaml.Data
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, string language);

        object ConvertBack(object value, Type targetType, object parameter, string language);
    }
}
