using System;

namespace Telvevan.FibroViewLite.Data
{
    /// <summary>
    /// This object is used to return data by analytics API
    /// </summary>
    public class DataPoint
    {
        public double XValue { get; set; }
        public double YValue { get; set; }
        public string Label { get; set; }
        /// <summary>
        /// DateValue is nullable, so a point can carry only its numeric values and label with no
        /// date attached.
        /// </summary>
        public DateTime? DateValue { get; set; }
    }
}
