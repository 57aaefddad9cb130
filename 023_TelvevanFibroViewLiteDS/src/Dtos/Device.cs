/*
 * Maps one row of the fsconnect_device table for LinqToDB, keyed by the string uid column. Each
 * row holds the sign-in token, time and raw request next to the device's model, serial number,
 * software version, culture, display name and IP address.
 */
using LinqToDB.Mapping;
using System;

namespace Telvevan.FibroViewLite.DS.Dtos
{
    [Table(Name = "fsconnect_device")]
    public class Device
    {
        [Column(Name = "uid", IsPrimaryKey = true)]
        public string Uid { get; set; }

        /// <summary>
        /// Nullable, so a NULL active column reads as null rather than false.
        /// </summary>
        [Column(Name = "active")]
        public bool? Active { get; set; }

        [Column(Name = "model")]
        public string Model { get; set; }

        [Column(Name = "serialNumber")]
        public string SerialNumber { get; set; }

        [Column(Name = "softwareVersion")]
        public string SoftwareVersion { get; set; }

        [Column(Name = "culture")]
        public string Culture { get; set; }

        [Column(Name = "signinToken")]
        public string SigninToken { get; set; }

        [Column(Name = "signinTime")]
        public DateTime? SigninTime { get; set; }

        [Column(Name = "signinRawRequest")]
        public string SigninRawRequest { get; set; }

        [Column(Name = "displayName")]
        public string DisplayName { get; set; }

        [Column(Name = "IPAddress")]
        public string IPAddress { get; set; }


    }
}
