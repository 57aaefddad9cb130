namespace Telvevan.FibroViewLite.Data
{
    /// <summary>
    /// Request object submitted to analytics API
    /// </summary>
    public class AnalyticsRequest : Request
    {
        /// <summary>
        /// Passes null to the base Request constructor. FormatOptions starts as a new instance, so
        /// it is not null unless a caller sets it so.
        /// </summary>
        public AnalyticsRequest() : base(null)
        {
        }

        /// <summary>
        /// Format options
        /// </summary>
        public FormatOptions FormatOptions { get; set; } = new FormatOptions();
        /// <summary>
        /// Group results
        /// </summary>
        public GroupByEnum GroupBy { get; set; }
        /// <summary>
        /// timespan of results 
        /// </summary>
        public int ShowDays { get; set; }
    }
}
