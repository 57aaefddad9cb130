/*
 * Groups the hardware, network and OS sections of one machine's description.
 */
namespace Telvevan.Core.SystemInfo
{
    public class FullSystemInfo
    {
        public HardwareInfo Hardware { get; set; }

        public NetworkInfo Network { get; set; }

        public OSInfo OS { get; set; }
    }
}
