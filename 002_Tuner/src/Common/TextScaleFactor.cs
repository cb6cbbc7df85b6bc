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
        /// Replaces the block's layout transform, so calling it again does not scale twice.
        /// </summary>
        public static void ScaleTransform(TextBlock textBlock)
        {
            double factor = GetFactor();
            textBlock.LayoutTransform = new ScaleTransform(factor, factor);
        }

        public static void ScaleTransformTextBlocks(DependencyObject parent)
        {
            foreach (TextBlock textBlock in UtilityVisual.FindVisualChildren<TextBlock>(parent))
                ScaleTransform(textBlock);
        }

        public static void ScaleTransformTextBlocksInUIElementCollection(UIElementCollection elements)
        {
            foreach (UIElement element in elements)
            {
                if (element is TextBlock textBlock)
                    ScaleTransform(textBlock);
                else
                    ScaleTransformTextBlocks(element);
            }
        }
    }
}
