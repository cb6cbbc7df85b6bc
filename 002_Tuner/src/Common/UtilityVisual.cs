using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Tuner.Common
{
    /// <summary>
    /// Walks the visual tree.
    /// </summary>
    public static class UtilityVisual
    {
        /// <summary>
        /// Every descendant of type T, depth first.
        /// </summary>
        public static List<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            List<T> found = new List<T>();
            if (parent == null)
                return found;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match)
                    found.Add(match);
                found.AddRange(FindVisualChildren<T>(child));
            }
            return found;
        }

        /// <summary>
        /// The nearest ancestor of type T, or null.
        /// </summary>
        public static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parent = VisualTreeHelper.GetParent(child);
            while (parent != null && !(parent is T))
                parent = VisualTreeHelper.GetParent(parent);
            return parent as T;
        }
    }
}
