namespace Telvevan.FSConnect.DataManagement.ViewModel
{
    /// <summary>
    /// Class to hold Data and Value item
    /// </summary>
    public class DataValue
    {
        /// <summary>
        /// Current data
        /// </summary>
        public double Data { get; set; }
        /// <summary>
        /// Current value
        /// </summary>
        public double Value { get; set; }
    }
}
