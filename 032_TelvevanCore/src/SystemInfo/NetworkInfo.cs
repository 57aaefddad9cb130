namespace Telvevan.Core.SystemInfo
{
    public class NetworkInfo
    {
        public string ComputerName { get; set; }

        /// <summary>
        /// First IPv4 address of an active interface, loopback and link-local left out.
        /// </summary>
        public string IpAddress { get; set; }

        public string[] IpAddresses { get; set; }
    }
}
