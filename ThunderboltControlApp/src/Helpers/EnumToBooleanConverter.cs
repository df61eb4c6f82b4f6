/*
 * Converts between an enum value and a bool for XAML bindings. Convert reports whether the bound
 * value equals the member named by the converter parameter. ConvertBack returns that named member.
 * EnumType must be set before either method runs.
 */
using System;

using Windows.UI.Xaml;
using Windows.UI.Xaml.Data;

namespace ThunderboltControlApp.Helpers
{
    public sealed class EnumToBooleanConverter : IValueConverter
    {
        public Type EnumType { get; set; }

        public object Convert(object value, Type targetType, object parameter, string language)
        {
            if (parameter is string enumString)
            {
                // The bound value must be a defined member of EnumType before it is compared.
                if (!Enum.IsDefined(EnumType, value))
                {
                    throw new ArgumentException("ExceptionEnumToBooleanConverterValueMustBeAnEnum".GetLocalized());
                }

                // Parse turns the parameter text into a member of EnumType, and Equals compares it
                // with the bound value.
                return Enum.Parse(EnumType, enumString).Equals(value);
            }

            throw new ArgumentException("ExceptionEnumToBooleanConverterParameterMustBeAnEnumName".GetLocalized());
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            if (parameter is string enumString)
            {
                // The incoming value is not examined, so the named member is returned whatever
                // value is passed back.
                return Enum.Parse(EnumType, enumString);
            }

            throw new ArgumentException("ExceptionEnumToBooleanConverterParameterMustBeAnEnumName".GetLocalized());
        }
    }
}
