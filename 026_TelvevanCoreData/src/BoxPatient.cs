using System;

namespace Telvevan.Core.Data
{
    /// <summary>
    /// Patient as the box writes it into exam.json (BOXExam.Patient).
    /// </summary>
    public class BoxPatient
    {
        public string UID { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Code { get; set; }
        public DateTime? BirthDate { get; set; }
        public Gender? Gender { get; set; }
        public int Active { get; set; }
        public DateTime? CreateTime { get; set; }
        public DateTime? UpdateTime { get; set; }
    }
}
