using System;

namespace Telvevan.Core.Common
{
    /// <summary>
    /// One installed program as read from a registry Uninstall entry by InstalledAppHelper.
    /// </summary>
    public class InstalledApp
    {
        public string DisplayName { get; set; }

        public string DisplayVersion { get; set; }

        public string Publisher { get; set; }

        public string InstallLocation { get; set; }

        public string InstallSource { get; set; }

        public string UninstallString { get; set; }

        public string DisplayIcon { get; set; }

        public DateTime? InstallDate { get; set; }
    }
}
