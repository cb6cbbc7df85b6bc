using System;
using System.Globalization;
using System.Windows.Data;

namespace Tuner.Controls
{
    /// <summary>
    /// Binds a radio button to one value of an enum property: checked while the property holds
    /// ConverterParameter, and checking it sets that value.
    /// </summary>
    public class EnumMatchConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null && value.Equals(parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return true.Equals(value) ? parameter : Binding.DoNothing;
        }
    }
}
