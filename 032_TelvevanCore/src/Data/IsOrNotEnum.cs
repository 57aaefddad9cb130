using System.ComponentModel;

namespace Telvevan.Core.Data
{
    /// <summary>
    /// Y N U
    /// </summary>
    public enum IsOrNotEnum
    {
        /// <summary>No</summary>
        [Description("否")]
        No = 0,

        /// <summary>YES</summary>
        [Description("是")]
        YES = 1,

        /// <summary>UNKNOWN</summary>
        [Description("未知")]
        UNKNOWN = 2
    }
}
