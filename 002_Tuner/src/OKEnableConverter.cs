/*
 * Enables a control only while the first two bound values are both non-empty strings; a value of
 * any other type counts as empty.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Tuner
{
    public class OKEnableConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type TargetType, object parameter, CultureInfo culture)
        {
            string name = values[0] as string;
            string process = values[1] as string;

            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(process))
            {
                return false;
            }
            return true;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // The binding is one-way, so converting back throws.
            throw new NotSupportedException();
        }
    }
}
