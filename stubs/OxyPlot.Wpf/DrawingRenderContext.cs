// Stand-in for OxyPlot.Wpf (not served by any registry): an OxyPlot render context that draws on a WPF
// DrawingContext (lines, polygons, text, clipping); the other primitives come from RenderContextBase.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace OxyPlot.Wpf
{
    internal class DrawingRenderContext : RenderContextBase
    {
        private readonly DrawingContext _dc;
        private int _clipCount;

        public DrawingRenderContext(DrawingContext dc)
        {
            _dc = dc;
        }

        public override int ClipCount => _clipCount;

        /// <summary>
        /// edgeRenderingMode is not used here or in DrawPolygon, so every edge gets WPF's default
        /// antialiasing; OxyPlot's own WPF render contexts read it and draw aliased edges when the
        /// mode asks for them.
        /// </summary>
        public override void DrawLine(IList<ScreenPoint> points, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode, double[] dashArray, LineJoin lineJoin)
        {
            if (points == null || points.Count < 2 || !stroke.IsVisible() || thickness <= 0)
                return;
            _dc.DrawGeometry(null, CreatePen(stroke, thickness, dashArray, lineJoin), CreateGeometry(points, false));
        }

        public override void DrawPolygon(IList<ScreenPoint> points, OxyColor fill, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode, double[] dashArray, LineJoin lineJoin)
        {
            if (points == null || points.Count < 2)
                return;
            var brush = fill.IsVisible() ? new SolidColorBrush(ToColor(fill)) : null;
            var pen = stroke.IsVisible() && thickness > 0 ? CreatePen(stroke, thickness, dashArray, lineJoin) : null;
            if (brush == null && pen == null)
                return;
            _dc.DrawGeometry(brush, pen, CreateGeometry(points, true));
        }

        public override void DrawText(ScreenPoint p, string text, OxyColor fill, string fontFamily, double fontSize, double fontWeight, double rotate, HorizontalAlignment halign, VerticalAlignment valign, OxySize? maxSize)
        {
            if (string.IsNullOrEmpty(text) || !fill.IsVisible())
                return;
            var formatted = Format(text, fontFamily, fontSize, fontWeight, new SolidColorBrush(ToColor(fill)));
            if (maxSize.HasValue)
            {
                formatted.MaxTextWidth = Math.Max(1, maxSize.Value.Width);
                formatted.MaxTextHeight = Math.Max(1, maxSize.Value.Height);
            }
            var dx = halign == HorizontalAlignment.Center ? -formatted.Width / 2 : halign == HorizontalAlignment.Right ? -formatted.Width : 0;
            var dy = valign == VerticalAlignment.Middle ? -formatted.Height / 2 : valign == VerticalAlignment.Bottom ? -formatted.Height : 0;
            _dc.PushTransform(new TranslateTransform(p.X, p.Y));
            if (Math.Abs(rotate) > double.Epsilon)
                _dc.PushTransform(new RotateTransform(rotate));
            _dc.DrawText(formatted, new Point(dx, dy));
            if (Math.Abs(rotate) > double.Epsilon)
                _dc.Pop();
            _dc.Pop();
        }

        public override OxySize MeasureText(string text, string fontFamily, double fontSize, double fontWeight)
        {
            if (string.IsNullOrEmpty(text))
                return OxySize.Empty;
            var formatted = Format(text, fontFamily, fontSize, fontWeight, Brushes.Black);
            return new OxySize(formatted.Width, formatted.Height);
        }

        public override void PushClip(OxyRect clippingRectangle)
        {
            _dc.PushClip(new RectangleGeometry(new Rect(clippingRectangle.Left, clippingRectangle.Top, clippingRectangle.Width, clippingRectangle.Height)));
            _clipCount++;
        }

        public override void PopClip()
        {
            if (_clipCount == 0)
                return;
            _dc.Pop();
            _clipCount--;
        }

        private static FormattedText Format(string text, string fontFamily, double fontSize, double fontWeight, Brush brush)
        {
            var typeface = new Typeface(new FontFamily(fontFamily ?? "Segoe UI"), FontStyles.Normal,
                FontWeight.FromOpenTypeWeight((int)Math.Min(999, Math.Max(1, fontWeight))), FontStretches.Normal);
            return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, fontSize > 0 ? fontSize : 12, brush, 96d);
        }

        private static Pen CreatePen(OxyColor stroke, double thickness, double[] dashArray, LineJoin lineJoin)
        {
            var pen = new Pen(new SolidColorBrush(ToColor(stroke)), thickness)
            {
                LineJoin = lineJoin == LineJoin.Round ? PenLineJoin.Round : lineJoin == LineJoin.Bevel ? PenLineJoin.Bevel : PenLineJoin.Miter,
            };
            if (dashArray != null && dashArray.Length > 0)
                pen.DashStyle = new DashStyle(dashArray.Select(d => d / Math.Max(thickness, 1e-6)), 0);
            pen.Freeze();
            return pen;
        }

        private static StreamGeometry CreateGeometry(IList<ScreenPoint> points, bool closed)
        {
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                ctx.BeginFigure(new Point(points[0].X, points[0].Y), closed, closed);
                ctx.PolyLineTo(points.Skip(1).Select(p => new Point(p.X, p.Y)).ToList(), true, false);
            }
            geometry.Freeze();
            return geometry;
        }

        internal static Color ToColor(OxyColor c) => Color.FromArgb(c.A, c.R, c.G, c.B);
    }
}
