/*
 * Fills the SystemInfo sections with facts about the machine it runs on. Each getter queries
 * afresh and nothing is cached. GetFullSystemInfo just calls the three section getters in turn, so
 * it costs as much as all three together.
 */
using System;
using System.Linq;
using Telvevan.Core.Common;

namespace Telvevan.Core.SystemInfo.Providers
{
    /// <summary>
    /// Reads this machine's hardware, network and OS facts through WmiHelper; a value that cannot
    /// be read comes back as WmiHelper's fallback text.
    /// </summary>
    public class AppDiagnosticInfoProvider
    {
        public HardwareInfo GetHardwareInfo()
        {
            return new HardwareInfo
            {
                UUID = WmiHelper.GetUUID(),
                CPU = WmiHelper.GetCPUInfo(),
                TotalMemoryMB = WmiHelper.GetTotalMemoryMB(),
                Disk = WmiHelper.GetDiskInfo()
            };
        }

        public NetworkInfo GetNetworkInfo()
        {
            // The address list is read once, so IpAddress is always the first entry of
            // IpAddresses, or null when that list is empty.
            var addresses = WmiHelper.GetIPv4Addresses();
            return new NetworkInfo
            {
                ComputerName = WmiHelper.GetHostName(),
                IpAddress = addresses.FirstOrDefault(),
                IpAddresses = addresses
            };
        }

        public OSInfo GetOSInfo()
        {
            return new OSInfo
            {
                Name = WmiHelper.GetOSName(),
                Version = WmiHelper.GetOSVersion(),
                Is64Bit = Environment.Is64BitOperatingSystem
            };
        }

        public FullSystemInfo GetFullSystemInfo()
        {
            return new FullSystemInfo
            {
                Hardware = GetHardwareInfo(),
                Network = GetNetworkInfo(),
                OS = GetOSInfo()
            };
        }
    }
}
