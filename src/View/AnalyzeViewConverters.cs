using Cyviria.MostraLog.Model;

using System;
using System.Globalization;
using System.Windows.Data;

namespace Cyviria.MostraLog.View
{
    /// <summary>
    /// Shows a <see cref="TemperatureUnit"/> as the unit symbol of the temperature axis.
    /// </summary>
    public sealed class TemperatureUnitToTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is TemperatureUnit unit && unit == TemperatureUnit.Fahrenheit ? "\u00B0F" : "\u00B0C";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
