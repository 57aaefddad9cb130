using System.ComponentModel;

namespace Telvevan.Core.Enums
{
    /// <summary>
    /// Holder for the nested status enums. Each Description is the text that EnumHelper shows.
    /// </summary>
    public class PatientExamMutualStatus
    {
        /// <summary>
        /// 0 is Unknown, the default of an unset field. The values are persisted integers.
        /// </summary>
        public enum AssignStatus
        {
            /// <summary>
            /// 未知状态
            /// </summary>
            [Description("未知状态")]
            Unknown = 0,

            /// <summary>
            /// 绑定
            /// </summary>
            [Description("绑定")]
            Assigned = 1,

            /// <summary>
            /// 未绑定
            /// </summary>
            [Description("未绑定")]
            NotAssigned = 2,

            /// <summary>
            /// 未保存
            /// </summary>
            [Description("未保存")]
            NotSaved = 3,
        }

        /// <summary>
        /// Uses the same meanings for 0, 1 and 2 as AssignStatus, but has no NotSaved member.
        /// </summary>
        public enum BondStatus
        {
            /// <summary>
            /// 未知状态
            /// </summary>
            [Description("未知状态")]
            Unknown = 0,

            /// <summary>
            /// 绑定
            /// </summary>
            [Description("绑定")]
            Bonded = 1,

            /// <summary>
            /// 未绑定
            /// </summary>
            [Description("未绑定")]
            NotBonded = 2,
        }
    }
}
