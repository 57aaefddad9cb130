/*
 * Names three filter categories by fixed integer value, each with display text in a Description
 * attribute.
 */
using System.ComponentModel;

namespace Telvevan.FSConnect.DataManagement.Common
{
    public enum FilterItemEnum
    {
        [Description("检查")]
        Exam = 0,
        [Description("预约")]
        Worklist = 1,
        [Description("患者")]
        Patient = 2,
    }
}
