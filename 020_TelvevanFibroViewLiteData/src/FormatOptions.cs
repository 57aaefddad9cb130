namespace Telvevan.FibroViewLite.Data
{
    /// <summary>
    /// Each format has a default, so a request that sets none still formats output; WeekFormat is a
    /// composite format string taking two arguments, the rest are date format patterns.
    /// </summary>
    public class FormatOptions
    {
        /// <summary>
        /// Format for DateValue
        /// </summary>
        public string DateFormat { get; set; } = "yyyy-MM-dd";

        /// <summary>
        /// Format for week if needed
        /// </summary>
        public string WeekFormat { get; set; } = "{0} Week {1}";

        /// <summary>
        /// Format for month
        /// </summary>
        public string MonthFormat { get; set; } = "yyyy MM";
        /// <summary>
        /// Format for year
        /// </summary>
        public string YearFormat { get; set; } = "yyyy";
    }
}
