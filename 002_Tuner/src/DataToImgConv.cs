using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Data;

namespace Tuner
{
    /// <summary>
    /// converter class: creates bitmap image for an application icon
    /// </summary>
    public class DataToImgConv  : IValueConverter
    {
        /// <summary>
        /// returns the user icon image for the given name, or the default icon if none exists
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Uri uri = null;
            // A null value gives the file name ".png", which normally matches no icon and falls
            // back to the default.
            string file = (string)value + ".png";
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserIcons", file);

            // The icon is looked up in the UserIcons folder beside the executable, not the working
            // directory.
            if (File.Exists(path))
            {
                uri = new Uri(path, UriKind.Absolute);
            }
            else
            {
                // Used whenever the app has no user icon, so the image is never empty.
                uri = new Uri(@"pack://application:,,,/Resources/staticicons/add.png", UriKind.Absolute);
            }

            // BitmapImage loads lazily, so a file deleted after the check fails at load time, not
            // here.
            return new BitmapImage(uri);
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
