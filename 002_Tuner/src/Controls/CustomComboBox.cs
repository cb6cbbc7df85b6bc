using System.Linq;
using System.Windows.Controls;

namespace Tuner.Controls
{
    /// <summary>
    /// The combo box of the alert thresholds and spans.
    /// </summary>
    public class CustomComboBox : ComboBox
    {
        /// <summary>
        /// Percent of use above which an alert is raised.
        /// </summary>
        private static readonly int[] ThresholdChoices = { 50, 60, 70, 75, 80, 85, 90, 95, 100 };

        /// <summary>
        /// Seconds the use must last.
        /// </summary>
        private static readonly int[] SpanChoices = { 5, 10, 15, 30, 60, 120, 300, 600 };

        /// <summary>
        /// Fills the twelve boxes, given in the order of the settings below (each threshold, then
        /// its span), with boxed ints and selects the value each setting holds.
        /// </summary>
        public static void FillAlertBoxes(params ComboBox[] boxes)
        {
            var settings = Properties.Settings.Default;
            int[] current =
            {
                settings.CPUUsageThres, settings.CPUUsageSpan, settings.SingleCoreUsageThres, settings.SingleCoreUsageSpan,
                settings.RAMUsageThres, settings.RAMUsageSpan, settings.StorUsageThres, settings.StorUsageSpan,
                settings.GPUUsageThres, settings.GPUUsageSpan, settings.NetworkUsageThres, settings.NetworkUsageSpan
            };
            for (int i = 0; i < boxes.Length; i++)
            {
                int[] choices = i % 2 == 0 ? ThresholdChoices : SpanChoices;
                boxes[i].ItemsSource = choices.Union(new[] { current[i] }).OrderBy(v => v).ToList();
                boxes[i].SelectedItem = current[i];
            }
        }
    }
}
