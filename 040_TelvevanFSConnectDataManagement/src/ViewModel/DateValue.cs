using System;

namespace Telvevan.FSConnect.DataManagement.ViewModel
{
    /// <summary>
    /// Class to hold Date and Value item
    /// </summary>
    public class DateValue
    {
        /// <summary>
        /// Current date
        /// </summary>
        public DateTime Date { get; set; }
        /// <summary>
        /// Current value
        /// </summary>
        public double Value { get; set; }
    }
}
