using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace Tuner.Common
{
    /// <summary>
    /// Scales text blocks by the Windows "make text bigger" factor (HKCU\Software\Microsoft\
    /// Accessibility, TextScaleFactor, a percent from 100 to 225).
    /// </summary>
    public static class TextScaleFactor
    {
        private const string AccessibilityKey = @"Software\Microsoft\Accessibility";

        /// <summary>
        /// The factor as a ratio; 1 when the value is missing or cannot be read.
        /// </summary>
        private static double GetFactor()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(AccessibilityKey))
                {
                    object value = key?.GetValue("TextScaleFactor");
                    if (value is int percent && percent > 0)
                        return percent / 100.0;
                }
            }
            catch
            {
            }
            return 1.0;
        }

        /// <summary>
        /// Each call replaces the block's layout transform, so scaling again does not compound.
        /// </summary>
        public static void ScaleTransform(TextBlock textBlock) => Scale(textBlock, GetFactor());

        public static void ScaleTransformTextBlocks(DependencyObject parent) => ScaleAll(parent, GetFactor());

        public static void ScaleTransformTextBlocksInUIElementCollection(UIElementCollection elements)
        {
            double factor = GetFactor();
            foreach (UIElement element in elements)
            {
                if (element is TextBlock textBlock)
                    Scale(textBlock, factor);
                else
                    ScaleAll(element, factor);
            }
        }

        private static void ScaleAll(DependencyObject parent, double factor)
        {
            foreach (TextBlock textBlock in UtilityVisual.FindVisualChildren<TextBlock>(parent))
                Scale(textBlock, factor);
        }

        private static void Scale(TextBlock textBlock, double factor)
        {
            textBlock.LayoutTransform = new ScaleTransform(factor, factor);
        }
    }
}
