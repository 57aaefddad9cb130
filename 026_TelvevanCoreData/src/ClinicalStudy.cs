/*
 * Describes one row of "clinicalstudy" with its code, title, researcher, protocol, template and
 * contact details, and carries its subjects as a joined list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using MicroOrm.Dapper.Repositories.Attributes.Joins;
using ComputedAttribute = Dapper.Contrib.Extensions.ComputedAttribute;

namespace Telvevan.Core.Data
{
    [Table("clinicalstudy")]
    public class ClinicalStudy
    {
        [Key]
        public virtual int ID { get; set; }

        public string Code { get; set; }

        public string Title { get; set; }

        public string Desc { get; set; }

        public string Researcher { get; set; }

        public string Protocol { get; set; }

        public string CrfTemplate { get; set; }

        public string Contact { get; set; }

        public string ContactNumber { get; set; }

        public DateTime Timestamp { get; set; }

        /// <summary>
        /// The MicroOrm.Dapper.Repositories LeftJoin pulls subject rows where subject.StudyID
        /// equals this ID. NotMapped and Computed keep the list out of column mapping and
        /// Dapper.Contrib writes.
        /// </summary>
        [LeftJoin("subject", "ID", "StudyID")]
        [NotMapped]
        [Computed]
        public List<Subject> Subjects { get; set; }
    }
}
