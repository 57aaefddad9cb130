/*
 * Collects basic machine facts: OS name and version, hardware UUID, host name, active IPv4
 * addresses, CPU name, physical memory and disk sizes. Most methods run a WMI query, return a
 * property of the first result and swallow any exception, falling back to a fixed text or -1. A
 * query that finds nothing also gives the fallback, because the loop body holds the only return.
 */
using System;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;

namespace Telvevan.Core.Common
{
    public static class WmiHelper
    {
        public static string GetOSName()
        {
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem");
                // A null Caption makes ToString throw, and the catch turns that into the fallback.
                foreach (var baseObject in searcher.Get()) return baseObject["Caption"].ToString();
            }
            catch { }
            return "Unknown OS";
        }

        public static string GetOSVersion()
        {
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Version FROM Win32_OperatingSystem");
                foreach (var baseObject in searcher.Get()) return baseObject["Version"].ToString();
            }
            catch { }
            return "Unknown Version";
        }

        public static string GetUUID()
        {
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
                foreach (var baseObject in searcher.Get()) return baseObject["UUID"].ToString();
            }
            catch { }
            return "Unknown UUID";
        }

        public static string GetHostName()
        {
            // Returns the NetBIOS name from Environment, with no WMI call and no fallback.
            return Environment.MachineName;
        }

        public static string[] GetIPv4Addresses()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => nic.OperationalStatus == OperationalStatus.Up)        // 只获取启用的网卡
                    .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
                    .Where(ip => ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) // 只要 IPv4
                    .Select(ip => ip.Address.ToString())
                    .Where(ip => ip != "127.0.0.1" && !ip.StartsWith("169."))     // 过滤掉本地回环地址， 169.是本地自动分配ip（通常是无效网络）
                    .ToArray();
            }
            catch
            {
            }

            // Any exception during enumeration yields an empty array rather than null.
            return new string[0];
        }

        public static string GetCPUInfo()
        {
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor");
                foreach (var baseObject in searcher.Get()) return baseObject["Name"].ToString();
            }
            catch 
            {
            }
            return "Unknown CPU";
        }

        public static long GetTotalMemoryMB()
        {
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
                // Integer division truncates, so 17179869184 bytes gives 16384 MB; -1 means the
                // query failed or returned nothing.
                foreach (var baseObject in searcher.Get()) return Convert.ToInt64(baseObject["TotalPhysicalMemory"]) / (1024 * 1024);
            }
            catch { }
            return -1;
        }

        public static string GetDiskInfo()
        {
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Model, Size FROM Win32_DiskDrive");
                // Sizes are whole gigabytes by truncating division, so 512110190592 bytes gives
                // 476 GB. Entries are joined with "; ", and no disks gives an empty string rather
                // than the fallback.
                var disks = searcher.Get().Cast<ManagementObject>().Select(d =>
                $"{d["Model"]} - {Convert.ToInt64(d["Size"]) / (1024 * 1024 * 1024)} GB");
                return string.Join("; ", disks);
            }
            catch { }
            return "Unknown Disk";
        }
    }
}
