/*
 * Plain holder with no logic for a person's name, pass, gender, birth date and EDC and Ehr
 * identifiers; Description attributes give three of the IDs display labels.
 */
using System;
using System.ComponentModel;

namespace Telvevan.Core.Data
{


    public class BriteVelQRCode
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ESPass { get; set; }
        /// <summary>
        /// Nullable, so an unknown gender stays null instead of reading as 0.
        /// </summary>
        public int? Gender { get; set; }
        public DateTimeOffset? BirthDate { get; set; }
        [Description("研究对象ID")]
        public string EDCSubjectId { get; set; }
        [Description("临床项目ID")]
        public string EDCProjectId { get; set; }
        public string EDCFollowUpId { get; set; }
        public string OjbectParams { get; set; }
        [Description("就诊人ID")]
        public string EhrSubjectID { get; set; }
    }
}
