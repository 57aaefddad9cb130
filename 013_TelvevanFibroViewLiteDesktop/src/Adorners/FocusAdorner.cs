/*
 * Draws focus brackets around an element: the adorner layer calls OnRender, which takes the
 * element's rendered size and strokes an L-shaped bracket just outside each of its four corners.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Telvevan.FibroViewLite.Desktop.Adorners
{
    public class FocusAdorner : Adorner
    {
        public FocusAdorner(UIElement adornedElement)
            : base(adornedElement)
        {
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            Rect rect = new Rect(AdornedElement.RenderSize);
            // The brush and pen are rebuilt on every render from a fixed hex color, and the pen is
            // 2 units wide.
            SolidColorBrush solidColorBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F37B10"));
            Pen pen = new Pen(solidColorBrush, 2.0);
            // Each corner gets two 6-unit strokes meeting at a point 3 units outward on both axes;
            // for a 100×40 element, the top-right pair runs (103,-3)→(97,-3) and (103,-3)→(103,3).
            drawingContext.DrawLine(pen, new Point(rect.TopLeft.X - 3.0, rect.TopLeft.Y - 3.0), new Point(rect.TopLeft.X + 3.0, rect.TopLeft.Y - 3.0));
            drawingContext.DrawLine(pen, new Point(rect.TopLeft.X - 3.0, rect.TopLeft.Y - 3.0), new Point(rect.TopLeft.X - 3.0, rect.TopLeft.Y + 3.0));
            drawingContext.DrawLine(pen, new Point(rect.TopRight.X + 3.0, rect.TopRight.Y - 3.0), new Point(rect.TopRight.X - 3.0, rect.TopRight.Y - 3.0));
            drawingContext.DrawLine(pen, new Point(rect.TopRight.X + 3.0, rect.TopRight.Y - 3.0), new Point(rect.TopRight.X + 3.0, rect.TopRight.Y + 3.0));
            drawingContext.DrawLine(pen, new Point(rect.BottomLeft.X - 3.0, rect.BottomLeft.Y + 3.0), new Point(rect.BottomLeft.X + 3.0, rect.BottomLeft.Y + 3.0));
            drawingContext.DrawLine(pen, new Point(rect.BottomLeft.X - 3.0, rect.BottomLeft.Y + 3.0), new Point(rect.BottomLeft.X - 3.0, rect.BottomLeft.Y - 3.0));
            drawingContext.DrawLine(pen, new Point(rect.BottomRight.X + 3.0, rect.BottomRight.Y + 3.0), new Point(rect.BottomRight.X - 3.0, rect.BottomRight.Y + 3.0));
            drawingContext.DrawLine(pen, new Point(rect.BottomRight.X + 3.0, rect.BottomRight.Y + 3.0), new Point(rect.BottomRight.X + 3.0, rect.BottomRight.Y - 3.0));
        }
    }

}
