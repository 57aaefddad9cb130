// Stand-in for Telerik UI for WPF (not served by any registry): the chart axes and series of
// Telerik.Windows.Controls.ChartView. A series takes its points from ItemsSource (ScatterDataPoint,
// CategoricalDataPoint, or any object through the member names of its bindings); the categorical date-time axis
// groups dates by DateTimeComponent and writes them with LabelFormat.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Telerik.Charting;

namespace Telerik.Windows.Controls.ChartView
{
    public enum ChartPanZoomMode
    {
        None,
        Horizontal,
        Vertical,
        Both,
    }

    public abstract class CartesianAxis : DependencyObject
    {
        public string Title { get; set; }

        public string LabelFormat { get; set; }

        public AxisLabelFitMode LabelFitMode { get; set; }

        internal virtual string FormatLabel(object value)
        {
            if (value == null)
                return string.Empty;
            if (!string.IsNullOrEmpty(LabelFormat) && value is IFormattable f)
                return LabelFormat.Contains("{") ? string.Format(CultureInfo.CurrentCulture, LabelFormat, value) : f.ToString(LabelFormat, CultureInfo.CurrentCulture);
            return Convert.ToString(value, CultureInfo.CurrentCulture);
        }

        internal virtual object KeyOf(object category) => category;
    }

    public class LinearAxis : CartesianAxis
    {
        public double? Minimum { get; set; }

        public double? Maximum { get; set; }
    }

    public class CategoricalAxis : CartesianAxis
    {
    }

    public class DateTimeCategoricalAxis : CategoricalAxis
    {
        public DateTimeComponent DateTimeComponent { get; set; } = DateTimeComponent.Date;

        internal override object KeyOf(object category)
        {
            if (!(category is DateTime d))
                return category;
            switch (DateTimeComponent)
            {
                case DateTimeComponent.Year:
                    return new DateTime(d.Year, 1, 1);
                case DateTimeComponent.Month:
                    return new DateTime(d.Year, d.Month, 1);
                case DateTimeComponent.Date:
                case DateTimeComponent.Day:
                    return d.Date;
                case DateTimeComponent.Hour:
                    return new DateTime(d.Year, d.Month, d.Day, d.Hour, 0, 0);
                default:
                    return d;
            }
        }
    }

    /// <summary>
    /// A series is a logical child of its chart, so it takes the chart's DataContext and its
    /// ItemsSource can be bound; a new source, or a change in it, draws the chart again.
    /// </summary>
    public abstract class CartesianSeries : FrameworkElement
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(CartesianSeries), new PropertyMetadata(null, OnItemsSourceChanged));

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var series = (CartesianSeries)d;
            if (e.OldValue is INotifyCollectionChanged oldSource)
                oldSource.CollectionChanged -= series.Source_CollectionChanged;
            if (e.NewValue is INotifyCollectionChanged newSource)
                newSource.CollectionChanged += series.Source_CollectionChanged;
            series.RedrawChart();
        }

        private void Source_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RedrawChart();
        }

        private void RedrawChart()
        {
            (Parent as RadCartesianChart)?.Refresh();
        }

        /// <summary>
        /// Stroke and Fill are plain properties in this stub, so they cannot be the target of a
        /// binding. In Telerik's chart, series such as LineSeries expose Stroke as a dependency
        /// property.
        /// </summary>
        public Brush Stroke { get; set; }

        public Brush Fill { get; set; }

        /// <summary>Member of a plain item holding the category (or X value).</summary>
        public string CategoryBinding { get; set; }

        /// <summary>Member of a plain item holding the value (or Y value).</summary>
        public string ValueBinding { get; set; }

        /// <summary>
        /// In this stub, bindings are plain property names read by reflection, and scatter series
        /// read X and Y through CategoryBinding and ValueBinding. In Telerik's chart, these
        /// bindings are DataPointBinding objects, and scatter series use XValueBinding and
        /// YValueBinding instead.
        /// </summary>
        internal IEnumerable<KeyValuePair<object, double>> GetPoints()
        {
            if (ItemsSource == null)
                yield break;
            foreach (var item in ItemsSource)
            {
                switch (item)
                {
                    case ScatterDataPoint s:
                        yield return new KeyValuePair<object, double>(s.XValue, s.YValue);
                        break;
                    case CategoricalDataPoint c when c.Value.HasValue:
                        yield return new KeyValuePair<object, double>(c.Category, c.Value.Value);
                        break;
                    case DataPoint _:
                        break;
                    default:
                        if (item == null || ValueBinding == null)
                            break;
                        var v = item.GetType().GetProperty(ValueBinding)?.GetValue(item);
                        var k = CategoryBinding == null ? null : item.GetType().GetProperty(CategoryBinding)?.GetValue(item);
                        if (v != null)
                            yield return new KeyValuePair<object, double>(k, Convert.ToDouble(v, CultureInfo.InvariantCulture));
                        break;
                }
            }
        }
    }

    public class LineSeries : CartesianSeries
    {
    }

    public class BarSeries : CartesianSeries
    {
    }

    public class ScatterPointSeries : CartesianSeries
    {
    }

    public class ScatterLineSeries : CartesianSeries
    {
    }
}
