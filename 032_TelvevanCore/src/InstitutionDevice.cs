/*
 * Entity for the "institution_device" table that ties a serial number to an institution
 * identifier, with a validity flag and timestamps.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace Telvevan.Core
{

    [Table("institution_device")]
    public class InstitutionDevice
    {
        [Key]
        public int ID { get; set; }

        /// <summary>
        /// Same name and string type as Institution.InstitutionId, not the integer ID.
        /// </summary>
        public string InstitutionId { get; set; }
        /// <summary>
        /// 唯一ID
        /// </summary>
        public string SerialNumber { get; set; }


 

        /// <summary>
        /// 是否有效
        /// </summary>
        public bool IsValid { get; set; }


        public DateTime? UpdateTime { get; set; }
        /// <summary>
        /// Defaults to the UTC time at which the object is constructed.
        /// </summary>
        public DateTime CreateTime { get; set; } = DateTime.UtcNow;
    }

}
