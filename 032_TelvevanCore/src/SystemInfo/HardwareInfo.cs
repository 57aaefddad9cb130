namespace Telvevan.Core.SystemInfo
{
    public class HardwareInfo
    {
        /// <summary>
        /// Machine UUID of the system product record.
        /// </summary>
        public string UUID { get; set; }

        public string CPU { get; set; }

        public long TotalMemoryMB { get; set; }

        public string Disk { get; set; }
    }
}
