using System.ComponentModel.DataAnnotations;

namespace Telvevan.Core.Data {

    /// <summary>
    /// 类型是或否
    /// </summary>
    public enum IsOrNoteEnum {

        /// <summary>
        /// 否
        /// </summary>
        [Display(Name = "否")]
        No = 0,

        /// <summary>
        /// 是
        /// </summary>
        [Display(Name = "是")]
        YES = 1,
    }
}
