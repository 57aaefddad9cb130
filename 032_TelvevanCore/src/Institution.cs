/*
 * Entity mapped to the "institutions" table; ToString shows the IssueTo value.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.CompilerServices;

namespace Telvevan.Core
{

    /// <summary>
    /// 机构
    /// </summary>
    [Table("institutions")]
    public class Institution
    {
        /// <summary>
        /// Primary key, hidden from property grids by Browsable(false).
        /// </summary>
        [Browsable(false)]
        [Key]
        public int ID { get; set; }

        /// <summary>
        /// 医院名称
        /// </summary>
        public string IssueTo { get; set; }
        /// <summary>
        /// No consumer is shown, so the meaning of this string stays open.
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// A string identifier separate from the integer key ID.
        /// </summary>
        public string InstitutionId { get; set; }
        /// <summary>
        /// Nullable, so a row may have no type.
        /// </summary>
        public InstitutionType? InstitutionType { get; set; }

        /// <summary>
        /// Stored as an int rather than a bool; nothing here gives its values a meaning.
        /// </summary>
        public int IsActive { get; set; }

        public string Address { get; set; }

        /// <summary>
        /// Defaults to the UTC time at which the object is constructed, unless it is set
        /// explicitly.
        /// </summary>
        public DateTime CreateTime { get; set; } = DateTime.UtcNow;

        public string ExternalCode { get; set; }

        /// <summary>
        /// 更新时间
        /// </summary>
        public DateTime? UpdateTime { get; set; }

        /// <summary>
        /// 头像
        /// </summary>
        public string Logo { get; set; }

        /// <summary>
        /// 图片地址path
        /// </summary>
        public string ImagePath { get; set; }

        /// <summary>
        /// Returns null when IssueTo is unset.
        /// </summary>
        public override string ToString()
        {
            return IssueTo;
        }
    }

}
