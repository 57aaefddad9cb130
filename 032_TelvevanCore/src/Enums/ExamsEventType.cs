/*
 * Defines update event kinds as a nested enum whose values carry Description attributes that
 * EnumHelper.GetEnumDescription returns as display text. Unknown is zero, the default for an unset
 * field.
 */
using System.ComponentModel;

namespace Telvevan.Core.Enums
{
    public class ExamsEventType
    {
        public enum UpdateEventType
        {
            /// <summary>
            /// 未知状态
            /// </summary>
            [Description("未知事件")]
            Unknown = 0,

            /// <summary>
            /// 初始化
            /// </summary>
            [Description("初始化")]
            Initial = 1,

            /// <summary>
            /// 轮询
            /// </summary>
            [Description("轮询")]
            Regular = 2,
            [Description("过滤")]
            Filter = 3,
        }
    }
}
