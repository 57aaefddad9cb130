/*
 * Maps exam rows with Dapper.Contrib. Properties marked Computed are derived in code and are left
 * out of inserts and updates, and ExamUID is a key the caller supplies. Raw integers are turned
 * into usable values: the birth date is a day offset from a fixed base, stiffness values are
 * stored in tenths, and the exam time is parsed from the uid. ExamBasic is the light projection
 * filled by BasicExamDataSource, and it reuses the same date parsing.
 */
using Dapper.Contrib.Extensions;
using Telvevan.Core.Data;
using System;
using System.Globalization;
using System.Threading;

namespace Telvevan.FibroViewLite.Data
{
    [Table("exam")]
    public class Exam
    {
        public string ESUID { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public int? DateOfBirthValue { get; set; }

        /// <summary>
        /// This is the base day that DateOfBirthValue counts from.
        /// </summary>
        private static DateTime _2000 = new DateTime(2000, 1, 1);

        [Computed]
        public DateTime? DateOfBirth
        {
            get { return GetDateOfBirthDateTime(); }
        }

        private DateTime? GetDateOfBirthDateTime()
        {
            if (DateOfBirthValue.HasValue)
            {
                // A value of 366 gives _2000 plus 366 days. A null value gives a null birth date.
                return _2000.AddDays(DateOfBirthValue.Value);
            }
            return null;
        }

        public Gender? Gender { get; set; }

        public string Code { get; set; }

        [Computed]
        public string PatientCode { get { return this.Code; } }

        public double? Height { get; set; }

        public double? Weight { get; set; }

        public PatientPositioning? PatientPositioning { get; set; }

        public OptimalPositionFinding? OptimalPositionFinding { get; set; }
        public bool? NarrowIntercostalSpace { get; set; }
        public bool? ThickPanniculus { get; set; }
        public bool? SuboptimalUltrasound { get; set; }
        public bool? MajorVascularStructures { get; set; }
        public bool?  AppropriateFastingConditions { get; set; }
        public string ReferringPhysician { get; set; }

        #region exam data

        /// <summary>
        /// ExplicitKey means the value comes from the caller and is not generated by the database.
        /// </summary>
        [ExplicitKey]
        public string ExamUID { get; set; }

        [Computed]
        public string ExamID { get { return this.ExamUID; } }
       
        [Computed]
        public DateTime? Date
        {
            get
            {
                var eid = ExamUID;
                // Concatenating two null strings gives an empty string, so when model and serial
                // are both unset no stripping happens. Replace removes every occurrence of the
                // model-plus-serial text, and the leading '-' or '_' is trimmed after it, so
                // "<model><serial>_yyyyMMdd_HHmmss" becomes "yyyyMMdd_HHmmss".
                var sn = DeviceModel + DeviceSerialNumber;
                if (sn.Length > 0 && eid.StartsWith(sn))
                {
                    eid = eid.Replace(sn, string.Empty).TrimStart(new char[] { '-', '_' });
                }

                return GetDate(eid);
            }
        }

        /// <summary>
        /// Accepts only the three exact layouts, with surrounding whitespace allowed, parsed in the
        /// current thread's culture. When parsing fails it returns DateTime.MinValue rather than
        /// null, so this method never yields null.
        /// </summary>
        public static DateTime? GetDate(string dateString)
        {
            var formats = new string[] { "yyyyMMdd_HHmmss", "yyyyMMdd-HHmmss", "yyyyMMdd_HH-mm-ss" };
            DateTime result;

            if (DateTime.TryParseExact(dateString ?? string.Empty, formats, Thread.CurrentThread.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out result))
            {
                return result;
            }

            return default(DateTime);
        }

        /// <summary>
        /// 检查类型
        /// </summary>
        public ExamType? ExamType { get; set; }

        /// <summary>
        /// 弹性中值
        /// </summary>
        public int? StiffnessMedianValue { get; set; }

        /// <summary>
        /// The stored value is in tenths: 123 gives 12.3, and null stays null.
        /// </summary>
        [Computed]
        public double? StiffnessMedian { get { return (double?)StiffnessMedianValue / 10; } }

        /// <summary>
        /// 弹性范围
        /// </summary>
        public int? StiffnessIQRValue { get; set; }

        /// <summary>
        /// Uses the same tenths scale as StiffnessMedian.
        /// </summary>
        [Computed]
        public double? StiffnessIQR { get { return (double?)StiffnessIQRValue / 10; } }

        /// <summary>
        /// 衰减中值
        /// </summary>
        public int? CAPMedian { get; set; }

        /// <summary>
        /// 衰减范围
        /// </summary>
        public int? CAPIQR { get; set; }

        public double? ShearWaveSpeedMedian { get; set; }

        public int? NumberOfMeasureTotal { get; set; }

        public int? NumberOfMeasureValid { get; set; }

        #endregion

        #region device data

        public string DeviceSerialNumber { get; set; }

        public string DeviceModel { get; set; }

        public string InstitutionName { get; set; }

        #endregion


        public DateTime? Timestamp { get; set; }
        public string Source { get; set; }

        public string ReferenceID { get; set; }
        public string Comments { get; set; }

        public string ContactNumber { get; set; }
    }

    public class ExamLocal : Exam
    {
        public string SourceFile { get; set; }
    }


    /// <summary>
    /// The property names match the column aliases in BasicExamDataSource; Dapper maps the CAP
    /// alias onto Cap without regard to case.
    /// </summary>
    public class ExamBasic
    {
        public string Id { get; set; }

        public double? Stiffness { get; set; }

        public int? Cap { get; set; }

        private DateTime? _date;
        public DateTime? Date
        {
            get
            {
                // Because GetDate always returns a value, the parse runs at most once per instance
                // and the result is reused.
                if (!_date.HasValue)
                {
                    _date = Exam.GetDate(Id);
                }
                return _date;
            }
        }
    }
}
