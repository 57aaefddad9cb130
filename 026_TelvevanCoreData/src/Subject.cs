/*
 * Describes one row of "subject", tying a code to a study and optionally to a group and a patient.
 * Patient, Exams and Study are filled through left joins on patient, examview and clinicalstudy.
 * NotMapped with Computed keeps them out of column mapping and writes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using MicroOrm.Dapper.Repositories.Attributes.Joins;
using ComputedAttribute = Dapper.Contrib.Extensions.ComputedAttribute;

namespace Telvevan.Core.Data
{
    [Table("subject")]
    public class Subject
    {
        [Key]
        public int ID { get; set; }

        public int StudyID { get; set; }

        public int? GroupID { get; set; }

        public string Code { get; set; }

        public int? PatientId { get; set; }

        [LeftJoin("patient", "PatientId", "ID")]
        [NotMapped]
        [Computed]
        public Patient Patient { get; set; }

        /// <summary>
        /// Exams come from examview rows whose SubjectID equals this ID, not from the exam table.
        /// </summary>
        [LeftJoin("examview", "ID", "SubjectID")]
        [NotMapped]
        [Computed]
        public List<Exam> Exams { get; set; }

        [LeftJoin("clinicalstudy", "StudyID", "ID")]
        [NotMapped]
        [Computed]
        public ClinicalStudy Study { get; set; }

        public DateTime Timestamp { get; set; }
    }
}
