/*
 * Plain exam record with the ESUID string, the patient's names, code and gender, and a
 * date-of-birth value.
 */
using System;

namespace Telvevan.FibroViewLite.DS.Entities
{
    public class Exam
    {
        public string ESUID { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// 2000-01-01 DataOfBirth Value
        /// </summary>
        public int? DateOfBirthValue { get; set; }
        /// <summary>
        /// Static, so one value is shared by all instances. It holds the 2000-01-01 base date named
        /// in the DateOfBirthValue summary.
        /// </summary>
        public static DateTime _2000 = new DateTime(2000, 1, 1);

        public int? Gender { get; set; }

        public string Code { get; set; }
        /// <summary>
        /// Read-only alias of Code.
        /// </summary>
        public string PatientCode
        {
            get { return Code; }
        }
    }
}
