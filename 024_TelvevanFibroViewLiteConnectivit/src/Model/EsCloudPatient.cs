/*
 * Holds a patient record that exams refer to, with identity and contact details, body measurements
 * and active and deleted flags.
 */
using System;
using Newtonsoft.Json;
using Telvevan.Core.Data;
namespace Telvevan.FibroViewLite.Connectivity.Model
{
    public class EsCloudPatient
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Code { get; set; }

        public string ESPass { get; set; }

        public string WeChatOpenId { get; set; }

        /// <summary>
        /// Newtonsoft.Json skips this property when serializing and deserializing, so it never
        /// appears in JSON and stays null after reading JSON.
        /// </summary>
        [JsonIgnore] public string DSPatientUid { get; set; }

        public Gender? Gender { get; set; }

        public DateTime? Birth { get; set; }

        public string IdCardNo { get; set; }

        public string Contact { get; set; }

        public double? Height { get; set; }

        public double? Weight { get; set; }

        public bool IsActive { get; set; }

        public bool IsDeleted { get; set; }

        public DateTimeOffset UpdatedAt { get; set; }

        public string UpdatedBy { get; set; }
    }
}
