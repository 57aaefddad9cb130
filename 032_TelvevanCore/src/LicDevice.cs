/*
 * Entity for the "lic_device" table holding a device serial number, a validity flag and
 * timestamps; ToString yields the serial number.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace Telvevan.Core
{

    /// <summary>
    /// 授权给设备的授权码
    /// </summary>
    [Table("lic_device")]
    public class LicDevice
    {
        [Key]
        public int ID { get; set; }


        /// <summary>
        /// 唯一ID
        /// </summary>
        public string SerialNumber { get; set; }



        /// <summary>
        /// 是否有效
        /// </summary>
        public bool IsValid { get; set; }


        /// <summary>
        /// Defaults to the UTC time at which the object is constructed.
        /// </summary>
        public DateTime CreateTime { get; set; } = DateTime.UtcNow;
        public DateTime? UpdateTime { get; set; }

        /// <summary>
        /// Returns null when SerialNumber is unset.
        /// </summary>
        public override string ToString()
        {
            return SerialNumber;
        }
    }


}
