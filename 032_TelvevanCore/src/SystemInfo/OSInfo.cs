/*
 * Operating system name, version and 64-bit flag, filled by AppDiagnosticInfoProvider.
 */
namespace Telvevan.Core.SystemInfo
{
    public class OSInfo
    {
        public string Name { get; set; }

        public string Version { get; set; }

        public bool Is64Bit { get; set; }
    }
}
