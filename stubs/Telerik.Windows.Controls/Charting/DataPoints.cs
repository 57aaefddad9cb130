// Stand-in for Telerik UI for WPF (not served by any registry): the chart data points and chart enums of the
// Telerik.Charting namespace, drawn by the RadCartesianChart stand-in.
namespace Telerik.Charting
{
    public abstract class DataPoint
    {
        public object Label { get; set; }
    }

    public class CategoricalDataPoint : DataPoint
    {
        public object Category { get; set; }

        public double? Value { get; set; }
    }

    public class ScatterDataPoint : DataPoint
    {
        public double XValue { get; set; }

        public double YValue { get; set; }
    }

    public enum DateTimeComponent
    {
        Ticks,
        Year,
        Quarter,
        Month,
        Week,
        Hour,
        Minute,
        Second,
        Millisecond,
        Date,
        TimeOfDay,
        Day,
        DayOfWeek,
        DayOfYear,
    }

    public enum AxisLabelFitMode
    {
        None,
        MultiLine,
        Rotate,
    }
}
