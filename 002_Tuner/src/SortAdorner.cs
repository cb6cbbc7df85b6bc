/*
 * Draws a small gray triangle near the right edge of the adorned element, pointing up or down
 * according to Direction. Direction is fixed when the adorner is built, so showing the other order
 * needs a new adorner.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Tuner
{
    /// <summary>
    /// An arrow at the right of a sorted column header, pointing up for ascending order.
    /// </summary>
    public class SortAdorner : Adorner
    {
        private static readonly Geometry Ascending = Geometry.Parse("M 0 4 L 4 0 L 8 4 Z");
        private static readonly Geometry Descending = Geometry.Parse("M 0 0 L 4 4 L 8 0 Z");

        public ListSortDirection Direction { get; }

        public SortAdorner(UIElement element, ListSortDirection direction) : base(element)
        {
            Direction = direction;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            Size size = AdornedElement.RenderSize;
            // Moves the 8 by 4 arrow so it sits 12 from the right edge and is centred vertically;
            // for a 100 by 24 header the origin lands at (88, 10).
            drawingContext.PushTransform(new TranslateTransform(size.Width - 12, (size.Height - 4) / 2));
            drawingContext.DrawGeometry(Brushes.Gray, null, Direction == ListSortDirection.Ascending ? Ascending : Descending);
            drawingContext.Pop();
        }
    }
}
