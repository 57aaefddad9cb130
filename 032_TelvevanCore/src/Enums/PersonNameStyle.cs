using System.ComponentModel;

namespace Telvevan.Core.Enums
{
    /// <summary>
    /// Each Description shows the name order and separator in Chinese, where 姓 is the family name
    /// and 名 the given name.
    /// </summary>
    public enum PersonNameStyle
    {
        // 姓, 名
        [Description("姓, 名")]
        Last_First = 0,

        // 姓 名
        [Description("姓 名")]
        LastFirst = 1,

        //名, 姓
        [Description("名, 姓")]
        First_Last = 2,

        // 名 姓
        [Description("名 姓")]
        FirstLast = 3,

        // 姓
        [Description("姓")]
        Last = 4,

        // 名
        [Description("名")]
        First = 5,

        // Names callers use for the members above; hidden from lists, with the same description.
        [Browsable(false), Description("姓, 名")]
        LastNameFirstName_WithDelimiter = Last_First,

        [Browsable(false), Description("姓 名")]
        LastNameFirstName_WithoutDelimiter = LastFirst,

        [Browsable(false), Description("姓 名")]
        EasternLastFirst = LastFirst,

        [Browsable(false), Description("名, 姓")]
        FirstNameLastName_WithDelimiter = First_Last,

        [Browsable(false), Description("名 姓")]
        FirstNameLastName_WithoutDelimiter = FirstLast
    }
}
