/*
 * Maps one row of the fsconnect_device table: a string key that the caller supplies, a nullable
 * active flag, model and version text, sign-in details and a display name. It also holds a
 * selected institution that lives only in memory, and ToString gives a short label for the device.
 */
using Telvevan.Core;
using Telvevan.Data;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Dapper.Contrib.Extensions;

namespace Telvevan.Core.Data
{
    [System.ComponentModel.DataAnnotations.Schema.Table("fsconnect_device")]
    public class Device
    {
        /// <summary>
        /// ExplicitKey makes Dapper.Contrib insert Uid as given instead of expecting a generated
        /// identity, so it must be set before insert.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key]
        [ExplicitKey]
        public string Uid { get; set; }

        public bool? Active { get; set; }
        public string Model { get; set; }

        public string SerialNumber { get; set; }
        public string SoftwareVersion { get; set; }

        public string Culture { get; set; }

        public string SigninToken { get; set; }

        public DateTime? SigninTime { get; set; }

        public string SigninRawRequest { get; set; }

        public string DisplayName { get; set; }

        /// <summary>
        /// NotMapped and Write(false) keep this out of the table mapping and out of Dapper.Contrib
        /// writes.
        /// </summary>
        [NotMapped]
        [Write(false)]
        public Institution SelectedInstitution { get; set; }

        public string IPAddress { get; set; }

        public override string ToString()
        {
            // Returns SerialNumber only when DisplayName is null; an empty DisplayName is returned
            // unchanged.
            return this.DisplayName ?? this.SerialNumber;
        }
    }
}
