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
        UNKNOWN = 2,

        // Names callers use for the members above, with the same descriptions (ToString may
        // give an alias, and the description is read from the field of that name).
        [Description("是")]
        是 = YES,
        [Description("是")]
        Yes = YES,
        [Description("是")]
        Is = YES,
        [Description("否")]
        NO = No,
        [Description("未知")]
        NA = UNKNOWN,
        [Description("未知")]
        NoInformation = UNKNOWN
    }
}
