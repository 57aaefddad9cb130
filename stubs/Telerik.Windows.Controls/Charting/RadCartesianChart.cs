// Stand-in for Telerik UI for WPF (not served by any registry): RadCartesianChart draws its Series against a
// horizontal and a vertical axis: bars for BarSeries, lines for LineSeries/ScatterLineSeries, dots for the
// scatter point series. Categories follow in the order they first appear; numeric X values are scaled.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Telerik.Windows.Controls.ChartView;

namespace Telerik.Windows.Controls
{
    [ContentProperty(nameof(Series))]
    public class RadCartesianChart : Control
    {
        private static readonly Brush[] DefaultBrushes = { Brushes.SteelBlue, Brushes.DarkOrange, Brushes.SeaGreen, Brushes.Firebrick, Brushes.MediumPurple };

        public RadCartesianChart()
        {
            Series.CollectionChanged += (s, e) =>
            {
                // Series are logical children, so their bindings see this chart's DataContext.
                foreach (CartesianSeries old in e.OldItems ?? new CartesianSeries[0])
                    RemoveLogicalChild(old);
                foreach (CartesianSeries added in e.NewItems ?? new CartesianSeries[0])
                    AddLogicalChild(added);
                InvalidateVisual();
            };
        }

        protected override System.Collections.IEnumerator LogicalChildren => Series.GetEnumerator();

        public CartesianAxis HorizontalAxis { get; set; }

        public CartesianAxis VerticalAxis { get; set; }

        public ObservableCollection<CartesianSeries> Series { get; } = new ObservableCollection<CartesianSeries>();

        public ChartPanZoomMode PanZoomMode { get; set; }

        /// <summary>Draws the chart again from the series' current items.</summary>
        public void Refresh()
        {
            InvalidateVisual();
        }

        protected override Size MeasureOverride(Size constraint)
        {
            return new Size(double.IsInfinity(constraint.Width) ? 300 : constraint.Width, double.IsInfinity(constraint.Height) ? 200 : constraint.Height);
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            var w = ActualWidth;
            var h = ActualHeight;
            if (w < 40 || h < 40)
                return;
            dc.DrawRectangle(Background ?? Brushes.Transparent, null, new Rect(0, 0, w, h));

            var hAxis = HorizontalAxis ?? new CategoricalAxis();
            var all = Series.Select(s => s.GetPoints().Select(p => new KeyValuePair<object, double>(hAxis.KeyOf(p.Key), p.Value)).ToList()).ToList();
            var values = all.SelectMany(p => p).Select(p => p.Value).ToList();
            if (values.Count == 0)
                return;
            var numericX = all.SelectMany(p => p).All(p => p.Key is double);
            var categories = all.SelectMany(p => p).Select(p => p.Key).Distinct().ToList();
            // Categories that all implement IComparable are sorted here, so strings or dates come
            // out in sorted order. Telerik's categorical axis keeps categories in the order they
            // appear in the data.
            if (!numericX && categories.All(c => c is IComparable))
                categories = categories.OrderBy(c => c).ToList();

            var vAxis = VerticalAxis as LinearAxis;
            var min = vAxis?.Minimum ?? Math.Min(0, values.Min());
            var max = vAxis?.Maximum ?? values.Max();
            if (max <= min)
                max = min + 1;
            var xMin = numericX ? categories.Cast<double>().DefaultIfEmpty(0).Min() : 0;
            var xMax = numericX ? categories.Cast<double>().DefaultIfEmpty(1).Max() : categories.Count;
            if (xMax <= xMin)
                xMax = xMin + 1;

            const double left = 40, bottom = 24, top = 8, right = 8;
            var plot = new Rect(left, top, w - left - right, h - top - bottom);
            var axisPen = new Pen(Foreground ?? Brushes.Black, 1);
            dc.DrawLine(axisPen, plot.BottomLeft, plot.BottomRight);
            dc.DrawLine(axisPen, plot.BottomLeft, plot.TopLeft);
            // Each axis is labelled only at the two ends of its range, maximum and minimum
            // vertically and first and last horizontally when X is numeric. Telerik labels every
            // major tick.
            DrawText(dc, (VerticalAxis ?? new LinearAxis()).FormatLabel(max), new Point(2, plot.Top));
            DrawText(dc, (VerticalAxis ?? new LinearAxis()).FormatLabel(min), new Point(2, plot.Bottom - 12));

            double X(object key, double slotOffset)
            {
                if (numericX)
                    return plot.Left + ((double)key - xMin) / (xMax - xMin) * plot.Width;
                var slot = plot.Width / Math.Max(1, categories.Count);
                return plot.Left + categories.IndexOf(key) * slot + slotOffset * slot;
            }

            double Y(double v) => plot.Bottom - (v - min) / (max - min) * plot.Height;

            if (!numericX)
            {
                var slot = plot.Width / Math.Max(1, categories.Count);
                for (var i = 0; i < categories.Count; i++)
                    DrawText(dc, hAxis.FormatLabel(categories[i]), new Point(plot.Left + i * slot + 2, plot.Bottom + 4));
            }
            else
            {
                DrawText(dc, hAxis.FormatLabel(xMin), new Point(plot.Left, plot.Bottom + 4));
                DrawText(dc, hAxis.FormatLabel(xMax), new Point(plot.Right - 30, plot.Bottom + 4));
            }

            var bars = Series.OfType<BarSeries>().ToList();
            for (var s = 0; s < Series.Count; s++)
            {
                var series = Series[s];
                var brush = series.Fill ?? series.Stroke ?? DefaultBrushes[s % DefaultBrushes.Length];
                var pen = new Pen(series.Stroke ?? brush, 2);
                var points = all[s];
                if (series is BarSeries)
                {
                    var index = bars.IndexOf((BarSeries)series);
                    var slot = plot.Width / Math.Max(1, numericX ? points.Count : categories.Count);
                    var barWidth = slot * 0.8 / Math.Max(1, bars.Count);
                    foreach (var p in points)
                    {
                        var x = (numericX ? X(p.Key, 0) - slot * 0.4 : X(p.Key, 0.1)) + index * barWidth;
                        var y = Y(p.Value);
                        dc.DrawRectangle(brush, null, new Rect(x, Math.Min(y, Y(Math.Max(min, 0))), barWidth, Math.Abs(Y(Math.Max(min, 0)) - y)));
                    }
                }
                else
                {
                    var screen = points.Select(p => new Point(X(p.Key, 0.5), Y(p.Value))).ToList();
                    if (numericX)
                        screen = screen.OrderBy(p => p.X).ToList();
                    if (series is LineSeries || series is ScatterLineSeries)
                        for (var i = 1; i < screen.Count; i++)
                            dc.DrawLine(pen, screen[i - 1], screen[i]);
                    // Every non-bar series gets a 3-pixel dot at each point, line series included.
                    // In Telerik, series show point visuals only through a PointTemplate.
                    foreach (var p in screen)
                        dc.DrawEllipse(brush, null, p, 3, 3);
                }
            }
        }

        private void DrawText(DrawingContext dc, string text, Point at)
        {
            var ft = new FormattedText(text ?? string.Empty, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(FontFamily, FontStyle, FontWeight, FontStretch), 10, Foreground ?? Brushes.Black, 96d);
            dc.DrawText(ft, at);
        }
    }
}
