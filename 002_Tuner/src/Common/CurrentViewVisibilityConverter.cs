using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Tuner.Common
{
    /// <summary>
    /// Shows a page when the navigation's current view model is the one the parameter names: the view
    /// models' ToString() give their ViewModelType names.
    /// </summary>
    public class CurrentViewVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value?.ToString() == (string)parameter ? Visibility.Visible : Visibility.Collapsed;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
