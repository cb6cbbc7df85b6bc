using System.Windows;
using System.Windows.Media;

namespace Tuner.Common
{
    /// <summary>
    /// Theme colours for the LiveCharts series, which take colours rather than WPF brushes.
    /// </summary>
    public static class GraphicsLiveChartUtil
    {
        /// <summary>
        /// The colour of the current theme's brush under key; its ToString is "#AARRGGBB".
        /// </summary>
        public static Color GetBrushColor(string key)
        {
            return ((SolidColorBrush)Application.Current.FindResource(key)).Color;
        }
    }
}
