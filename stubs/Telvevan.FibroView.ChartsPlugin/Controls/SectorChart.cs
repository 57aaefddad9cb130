// Stand-in for Telvevan.FibroView.ChartsPlugin (absent from the first commit): a pie chart drawing one sector per
// PieSerise of ItemsSource, each in proportion to its Percentage, filled with its PieColor and labelled with its title.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Telvevan.FibroView.ChartsPlugin.Models;

namespace Telvevan.FibroView.ChartsPlugin.Controls
{
    public class SectorChart : FrameworkElement
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(SectorChart),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnItemsSourceChanged));

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var chart = (SectorChart)d;
            if (e.OldValue is INotifyCollectionChanged oldItems)
                oldItems.CollectionChanged -= chart.OnItemsChanged;
            if (e.NewValue is INotifyCollectionChanged newItems)
                newItems.CollectionChanged += chart.OnItemsChanged;
        }

        private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            var slices = ItemsSource?.OfType<PieSerise>().Where(s => s.Percentage > 0).ToList();
            var total = slices?.Sum(s => s.Percentage) ?? 0;
            var radius = Math.Min(ActualWidth, ActualHeight) / 2 - 4;
            if (total <= 0 || radius <= 0)
                return;

            var center = new Point(ActualWidth / 2, ActualHeight / 2);
            var start = -90.0;
            foreach (var slice in slices)
            {
                var sweep = slice.Percentage / total * 360;
                dc.DrawGeometry(slice.PieColor ?? Brushes.Gray, new Pen(Brushes.White, 1), Sector(center, radius, start, sweep));
                var middle = (start + sweep / 2) * Math.PI / 180;
                var label = new FormattedText($"{slice.Title} {slice.Percentage / total:P0}", CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, Brushes.Black, 1.0);
                dc.DrawText(label, new Point(center.X + Math.Cos(middle) * radius * 0.6 - label.Width / 2,
                    center.Y + Math.Sin(middle) * radius * 0.6 - label.Height / 2));
                start += sweep;
            }
        }

        private static Geometry Sector(Point center, double radius, double startAngle, double sweep)
        {
            if (sweep >= 360)
                return new EllipseGeometry(center, radius, radius);
            Point At(double angle) => new Point(center.X + Math.Cos(angle * Math.PI / 180) * radius, center.Y + Math.Sin(angle * Math.PI / 180) * radius);
            var figure = new PathFigure { StartPoint = center, IsClosed = true };
            figure.Segments.Add(new LineSegment(At(startAngle), true));
            figure.Segments.Add(new ArcSegment(At(startAngle + sweep), new Size(radius, radius), 0, sweep > 180, SweepDirection.Clockwise, true));
            return new PathGeometry(new[] { figure });
        }
    }
}
