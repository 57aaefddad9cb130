using System;

namespace Telvevan.FibroViewLite.Models
{
    /// <summary>
    /// A desktop client's machine and version, as AppApi ClientSync keeps it in
    /// fsconnect_client_info (one row per PCUid).
    /// </summary>
    public class ClientInfo
    {
        public string PCUid { get; set; }

        public string PCHostName { get; set; }

        public string PCIP { get; set; }

        public string PCOS { get; set; }

        public string PreviousVersion { get; set; }

        public string Version { get; set; }

        public DateTime? VersionUpdateTime { get; set; }

        public DateTime? CreatedTime { get; set; }

        public DateTime? UpdateTime { get; set; }

        public int UserID { get; set; }

        public string UserAccount { get; set; }
    }
}
