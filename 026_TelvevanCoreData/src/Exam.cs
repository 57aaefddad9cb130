/*
 * Describes one examination row in the "exam" table: patient details, positioning flags,
 * stiffness, CAP and shear wave measurements, device and probe data, clinical study fields and
 * report fields. Several values are stored raw and exposed through read-only computed properties.
 * The birth date is kept as a day count from the static _2000 base, and stiffness values are
 * divided by 10 on read. Properties marked NotMapped and Computed, including the left-joined
 * Patient and Worklist, stay out of column mapping and Dapper.Contrib writes. ExamAge combines
 * Date with the birth date through CalculateAge, and Clone builds a property-by-property copy.
 */
using System;
using ExplicitKeyAttribute = Dapper.Contrib.Extensions.ExplicitKeyAttribute;
using ComputedAttribute = Dapper.Contrib.Extensions.ComputedAttribute;
using MicroOrm.Dapper.Repositories.Attributes.Joins;
using System.ComponentModel.DataAnnotations;		
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel;
using Newtonsoft.Json;

namespace Telvevan.Core.Data
{
    [Table("exam")]
    public class Exam : ICloneable
    {
        #region Attributes

        /// <summary>
        /// Primary key
        /// </summary>
        [Key]
        [ExplicitKey]
        [Browsable(false)]
        public string ExamUID { get; set; }

        /// <summary>
        /// Browsable(false) hides a property from UI components that read System.ComponentModel
        /// metadata, such as property grids. Description attributes supply the caption for the
        /// visible ones.
        /// </summary>
        [Browsable(false)]
        public string ESUID { get; set; }

        [Description("名")]
        public string FirstName { get; set; }

        [Description("姓")]
        public string LastName { get; set; }

        /// <summary>
        /// Stores the birth date as a count of days after the static _2000 base. DateOfBirth only
        /// decodes it, so the birth date is changed by writing this value.
        /// </summary>
        [Browsable(false)]
        public int? DateOfBirthValue { get; set; }

        [JsonIgnore]
        [NotMapped]
        [Computed]
        [Description("出生日期")]
        public DateTime? DateOfBirth
        {
            get
            {
                return GetDateOfBirthDateTime();
            }
        }

        /// <summary>
        /// Adds the day count to _2000: 0 gives the base day itself, -1 gives the day before, and
        /// null yields null. Because _2000 is a public static field, reassigning it shifts every
        /// decoded birth date.
        /// </summary>
        private DateTime? GetDateOfBirthDateTime()
        {
            if (DateOfBirthValue != null)
            {
                return _2000.AddDays((double)DateOfBirthValue); 
            }
            return null;
        }

        /// <summary>
        /// Kept in memory only: it is left out of JSON, column mapping and Dapper.Contrib writes,
        /// though Clone still copies it.
        /// </summary>
        [JsonIgnore]
        [NotMapped]
        [Computed]
        [Browsable(false)]
        public string FSDevice { get; set; }

        [Description("性别")]
        public Gender? Gender { get; set; }

        [Description("患者代码")]
        public string Code { get; set; }

        [Description("身高")]
        public double? Height { get; set; }

        [Description("体重")]
        public double? Weight { get; set; }

        [Browsable(false)]
        public PatientPositioning? PatientPositioning { get; set; }

        [Browsable(false)]
        public OptimalPositionFinding? OptimalPositionFinding { get; set; }

        [Browsable(false)]
        public AxillaryLine? AxillaryLine { get; set; }

        [Browsable(false)]
        public IntercostaleSpace? IntercostaleSpace { get; set; }

        [Browsable(false)]
        public bool? NarrowIntercostalSpace { get; set; }

        [Browsable(false)]
        public bool? ThickPanniculus { get; set; }

        [Browsable(false)]
        public bool? SuboptimalUltrasound { get; set; }

        [Browsable(false)]
        public bool? MajorVascularStructures { get; set; }

        [Browsable(false)]
        public bool? AppropriateFastingConditions { get; set; }

        [Description("申请医生")]
        public string ReferringPhysician { get; set; }

        [Browsable(false)]
        public string InstitutionId { get; set; }

        /// <summary>
        /// This is the exam time that ExamAge uses; the static GetDate below does not read or set
        /// it.
        /// </summary>
        [Description("检查时间")]
        public DateTime? Date { get; set; }

        /// <summary>
        /// Turns dashes into underscores, then requires the whole text to match yyyyMMdd_HHmmss
        /// under the current thread culture, with surrounding white space allowed. So an id shaped
        /// like yyyyMMdd-HHmmss parses. A null, empty or non-matching id returns new DateTime(),
        /// the year-1 minimum, and never null.
        /// </summary>
        public static DateTime? GetDate(string id)
        {
            var date_str = id?.Replace('-', '_');
            if (string.IsNullOrEmpty(date_str)) return new DateTime();

            DateTime theDateTime;
            if (DateTime.TryParseExact(date_str, "yyyyMMdd_HHmmss", System.Threading.Thread.CurrentThread.CurrentCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out theDateTime))
            {
                return theDateTime;
            }

            return new DateTime();
        }

        [Description("检查类型")]
        public ExamType? ExamType { get; set; }

        [Browsable(false)]
        public int? StiffnessMedianValue { get; set; }

        /// <summary>
        /// 换算成 Kpa--10*true value
        /// </summary>
        [JsonIgnore]
        [NotMapped]
        [Computed]
        [Description("E值")]
        public double? StiffnessMedian { get 
            {
                // The lifted division keeps null as null, and a stored 123 reads as 12.3.
                return StiffnessMedianValue / 10.0;
            }
        }

        [Browsable(false)]
        public int? StiffnessIQRValue { get; set; }

        [JsonIgnore]
        [NotMapped]
        [Computed]
        [Description("E-IQR")]
        public double? StiffnessIQR
        {
            get
            {
                // Same scaling as StiffnessMedian: a stored 45 reads as 4.5, and null stays null.
                return StiffnessIQRValue / 10.0;
            }
        }

        
        [Description("CAP值")]
        public int? CAPMedian { get; set; }

        [Description("CAP-IQR")]
        public int? CAPIQR { get; set; }

        [Description("剪切波速度中位数")]
        public double? ShearWaveSpeedMedian { get; set; }

        [Description("测量次数")]
        public int? NumberOfMeasureTotal { get; set; }

        [Description("有效次数")]
        public int? NumberOfMeasureValid { get; set; }

        [Description("设备型号")]
        public string DeviceSerialNumber { get; set; }

        [Browsable(false)]
        public string DeviceModel { get; set; }

        [Description("机构名称")]
        public string InstitutionName { get; set; }

        [Browsable(false)]
        public DateTime? Timestamp { get; set; }

        [Browsable(false)]
        public string Source { get; set; }

        [Browsable(false)]
        public string PatientId { get; set; }

        /// <summary>
        /// Joined from fsconnect_patient where its ID equals this PatientId. The object is not
        /// stored as a column.
        /// </summary>
        [LeftJoin("fsconnect_patient", "PatientId", "ID")]
        [NotMapped]
        [Computed]
        [Browsable(false)]
        public Patient Patient { get; set; }
         
        [Description("医师意见")]
        public string Comments { get; set; }

        [Description("电话")]
        public string ContactNumber { get; set; }

        [Description("操作者")]
        public string Operator { get; set; }

        [Browsable(false)]
        public string ProbeName { get; set; }

        [Browsable(false)]
        public string ProbeModel { get; set; }

        [Browsable(false)]
        public string ProbeSerialNumber { get; set; }

        [Browsable(false)]
        public string ProbeCalibrationStatus { get; set; }

        [Browsable(false)]
        public DateTime? ProbeCalibrationDate { get; set; }

        [Description("适应症")]
        public string Indication { get; set; }

        [Browsable(false)]
        public ReportStatus? ReportStatus { get; set; }

        [Browsable(false)]
        public bool? IsDeleted { get; set; }

        [Browsable(false)]
        public string USImages { get; set; }

        [Browsable(false)]
        public int? Ast { get; set; }

        [Browsable(false)]
        public DateTime? AstDate { get; set; }

        [Description("FAST")]
        public double? Fast { get; set; }

        [Browsable(false)]
        public DateTime? FastDate { get; set; }

        public bool? IsEnhancedAlgorithm { get; set; }

        public int? EnhancedCapProgress { get; set; }

        public int? EnhancedCapMean { get; set; }

        public int? EnhancedCapSD { get; set; }

        [Browsable(false)]
        public string WorklistUid { get; set; }

        /// <summary>
        /// Joined from fsconnect_worklist where its Uid equals this WorklistUid. Like Patient, it
        /// is not written back by Dapper.Contrib.
        /// </summary>
        [LeftJoin("fsconnect_worklist", "WorklistUid", "Uid")]
        [NotMapped]
        [Computed]
        [Browsable(false)]
        public Worklist Worklist { get; set; }

        #endregion

        #region ClinicalStudy support
        /// <summary>
        /// These fields tie an exam to a clinical study subject; IsClinicalStudy below depends only
        /// on SubjectId.
        /// </summary>
        [Description("门诊号")]
        public string OutPatientCode { get; set; }

        [Description("住院号")]
        public string InPatientCode { get; set; }

        [Description("床号")]
        public string BedCode { get; set; }

        [Description("申请科室")]
        public string ApplyDept { get; set; }

        [Description("检查科室")]
        public string ExamDept { get; set; }

        [Browsable(false)]
        public bool HasBModeCaptured { get; set; }

        [Browsable(false)]
        public string StudyCode { get; set; }

        [Browsable(false)]
        public string SubjectId { get; set; }

        [Description("部位")]
        public Organ? Organ { get; set; }

        /// <summary>
        /// True whenever SubjectId holds any non-empty text; StudyCode plays no part in the test.
        /// </summary>
        [JsonIgnore]
        [NotMapped]
        [Computed]
        [Browsable(false)]
        public bool IsClinicalStudy
        {
            get
            {
                return !string.IsNullOrEmpty(SubjectId);
            }
        }
        #endregion

        [Browsable(false)]
        public string OperatingUser { get; set; }

        #region 报表使用属性

        [Description("审核医生")]
        public string CheckDoctor { get; set; }

        [Description("审核医生编码")]
        public string CheckDoctorNo { get; set; }

        [Description("报告用适应症")]
        public string ReportIndication { get; set; }

        [Description]
        public string ExamPPEUID { get; set; }

        public int ExamDuration { get; set; }

        [Description("IQRMedian")]
        public int? IQRMedian { get; set; }

        /// <summary>
        /// Returns 0 when Date is null. Otherwise the birth date comes from DateOfBirth, or from
        /// Patient?.DateOfBirth when DateOfBirthValue is empty. CalculateAge then returns 0 if that
        /// is missing too or Patient is null.
        /// </summary>
        [NotMapped]
        [Computed]
        public int ExamAge
        {
            get
            {
                if (Date != null)
                    return CalculateAge(Date.Value, DateOfBirth == null ? Patient?.DateOfBirth : DateOfBirth.Value);
                return 0;
            }
        }
        #endregion

        #region AAO获得的属性

        /// <summary>
        /// Base day for DateOfBirthValue, shared by every Exam because it is static.
        /// </summary>
        [Browsable(false)]
        public static DateTime _2000 = new DateTime(2000, 1, 1);

        #endregion

        /// <summary>
        /// Builds a new Exam by assigning each listed property. Patient and Worklist are reference
        /// assignments, so the clone shares those objects with the original. Computed read-only
        /// values such as DateOfBirth and StiffnessMedian follow from the copied raw values.
        /// </summary>
        public object Clone()
        {
            return new Exam()
            {
                ESUID = this.ESUID,
                FirstName = this.FirstName,
                LastName = this.LastName,
                DateOfBirthValue = this.DateOfBirthValue,
                Gender = this.Gender,
                Code = this.Code,
                Height = this.Height,
                Weight = this.Weight,
                PatientPositioning = this.PatientPositioning,
                OptimalPositionFinding = this.OptimalPositionFinding,
                NarrowIntercostalSpace = this.NarrowIntercostalSpace,
                ThickPanniculus = this.ThickPanniculus,
                SuboptimalUltrasound = this.SuboptimalUltrasound,
                MajorVascularStructures = this.MajorVascularStructures,
                AppropriateFastingConditions = this.AppropriateFastingConditions,
                ReferringPhysician = this.ReferringPhysician,
                ExamUID = this.ExamUID,
                ExamType = this.ExamType,
                StiffnessMedianValue = this.StiffnessMedianValue,
                StiffnessIQRValue = this.StiffnessIQRValue,
                CAPMedian = this.CAPMedian,
                CAPIQR = this.CAPIQR,
                ShearWaveSpeedMedian = this.ShearWaveSpeedMedian,
                NumberOfMeasureTotal = this.NumberOfMeasureTotal,
                NumberOfMeasureValid = this.NumberOfMeasureValid,
                DeviceSerialNumber = this.DeviceSerialNumber,
                DeviceModel = this.DeviceModel,
                ProbeModel = this.ProbeModel,
                ProbeName = this.ProbeName,
                ProbeSerialNumber = this.ProbeSerialNumber,
                ProbeCalibrationDate = this.ProbeCalibrationDate,
                ProbeCalibrationStatus = this.ProbeCalibrationStatus,
                Indication = this.Indication,
                ContactNumber = this.ContactNumber,
                InstitutionName = this.InstitutionName,
                Timestamp = this.Timestamp,
                Source = this.Source,
                PatientId = this.PatientId,
                Comments = this.Comments,
                Operator = this.Operator,
                Date = this.Date,
                Patient = this.Patient,
                ReportStatus = this.ReportStatus,
                OutPatientCode = this.OutPatientCode,
                InPatientCode = this.InPatientCode,
                BedCode = this.BedCode,
                ApplyDept = this.ApplyDept,
                ExamDept = this.ExamDept,
                IsDeleted = this.IsDeleted,
                WorklistUid = this.WorklistUid,
                Worklist = this.Worklist,
                EnhancedCapMean = this.EnhancedCapMean,
                EnhancedCapProgress = this.EnhancedCapProgress,
                EnhancedCapSD = this.EnhancedCapSD,
                HasBModeCaptured = this.HasBModeCaptured,
                IsEnhancedAlgorithm = this.IsEnhancedAlgorithm,
                USImages = this.USImages,
                Ast = this.Ast,
                AstDate = this.AstDate,
                Fast = this.Fast,
                StudyCode = this.StudyCode,
                SubjectId = this.SubjectId,
                Organ = this.Organ,
                AxillaryLine = this.AxillaryLine,
                IntercostaleSpace = this.IntercostaleSpace,
                OperatingUser = this.OperatingUser,
                CheckDoctor = this.CheckDoctor,
                CheckDoctorNo = this.CheckDoctorNo,
                ExamPPEUID = this.ExamPPEUID,
                ReportIndication = this.ReportIndication,
                FastDate = this.FastDate,
                FSDevice = this.FSDevice,
                InstitutionId = this.InstitutionId
            };
        }

        /// <summary>
        /// Counts whole years: the year difference, minus one when the exam's month and day come
        /// before the birth month and day. Born in May and examined in March, the difference drops
        /// by one; examined on the birthday itself, the full year counts. Either value missing
        /// gives 0.
        /// </summary>
        public int CalculateAge(DateTime? examDate, DateTime? birthDate)
        {
            if (examDate.HasValue && birthDate.HasValue)
            {
                var age = examDate.Value.Year - birthDate.Value.Year;
                if (examDate.Value.Month < birthDate.Value.Month
                    || examDate.Value.Month == birthDate.Value.Month
                    && examDate.Value.Day < birthDate.Value.Day)
                {
                    age--;
                }
                return age;
            }
            return 0;
        }

        /// <summary>
        /// Joins six fields with commas. A null field becomes empty text, so every comma stays in
        /// place.
        /// </summary>
        public override string ToString()
        {
            return $"{ExamUID},{PatientId},{Source},{DeviceSerialNumber},{ProbeSerialNumber},{Timestamp}";
        }
    }
}
