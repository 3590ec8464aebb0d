using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace SerialPortTester.Converters
{
    /// <summary>
    /// Turns a button state into IsEnabled: 0 (enabled) gives true, 1 (disabled) and 2 (disabled,
    /// repeat mode) give false. With a parameter, true means the value equals the parameter, as
    /// when a result state picks a button class.
    /// </summary>
    public class IntToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is int state && state.ToString() == (parameter?.ToString() ?? "0");

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
