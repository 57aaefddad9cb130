/*
 * Maps one named property and its value for a device, keyed by serial number, to a row of the
 * device_property table for Dapper-based data access.
 */
using Dapper.Contrib.Extensions;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Telvevan.Core.Data
{
    /// <summary>
    /// VelmeTec 的属性描述
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.Table("device_property")]
    public class DeviceProperty
    {
        [System.ComponentModel.DataAnnotations.Key]
        public int Id { get; set; }
        /// <summary>
        /// Device Serial Number
        /// </summary>
        [Required]
        public string Device { get; set; }
        public string Property { get; set; }
        public string Value { get; set; }

        /// <summary>
        /// Dapper.Contrib skips [Computed] members on insert and update, so this flag is not
        /// written to the table and lives only on the object.
        /// </summary>
        [Computed]
        public bool AllowMutiple { get; set; }
    }
}
