/*
 * Enumerates gender values 0 to 3 with Chinese display names, and localized descriptions on the
 * first three. Alias names after them repeat the same attributes.
 */
using Telvevan.FSConnect.Localization;
using System.ComponentModel.DataAnnotations;

namespace Telvevan.Core.Data
{
    /// <summary>
    /// Other (3) has a Display name but no LocalizedDescription and no aliases, so a lookup of its
    /// localized description finds no attribute.
    /// </summary>
    public enum Gender
    {
        /// <summary>Unknown</summary>
        [Display(Name = "未知")]
        [LocalizedDescription("GenderEnum_Unknown", typeof(Resources))]
        UNKNOWN = 0,

        /// <summary>Male</summary>
        [Display(Name = "男")]
        [LocalizedDescription("GenderEnum_Male", typeof(Resources))]
        Male = 1,

        /// <summary>Female</summary>
        [Display(Name = "女")]
        [LocalizedDescription("GenderEnum_Female", typeof(Resources))]
        Female = 2,

        /// <summary>Other</summary>
        [Display(Name = "其他")]
        Other = 3,

        // Names callers use for the members above, with the same labels (ToString may give an
        // alias, and the labels are read from the field of that name).
        [Display(Name = "未知")]
        [LocalizedDescription("GenderEnum_Unknown", typeof(Resources))]
        Undefined = UNKNOWN,

        [Display(Name = "未知")]
        [LocalizedDescription("GenderEnum_Unknown", typeof(Resources))]
        Unknown = UNKNOWN,

        [Display(Name = "未知")]
        [LocalizedDescription("GenderEnum_Unknown", typeof(Resources))]
        Unknow = UNKNOWN,

        [Display(Name = "未知")]
        [LocalizedDescription("GenderEnum_Unknown", typeof(Resources))]
        NA = UNKNOWN,

        [Display(Name = "未知")]
        [LocalizedDescription("GenderEnum_Unknown", typeof(Resources))]
        None = UNKNOWN,

        /// <summary>
        /// M and F are short codes that parse to 1 and 2; Enum.Parse of "F", for example, yields
        /// the same value as Female.
        /// </summary>
        [Display(Name = "男")]
        [LocalizedDescription("GenderEnum_Male", typeof(Resources))]
        M = Male,

        [Display(Name = "女")]
        [LocalizedDescription("GenderEnum_Female", typeof(Resources))]
        F = Female,
    }
}
