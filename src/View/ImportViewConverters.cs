using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Data;

namespace Cyviria.MostraLog.View
{
    /// <summary>
    /// Shows an enum value by the <see cref="DescriptionAttribute"/> of its field, or by its name without one.
    /// </summary>
    public sealed class EnumDescriptionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var field = value?.GetType().GetField(value.ToString());
            var attribute = field == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return attribute?.Description ?? value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
