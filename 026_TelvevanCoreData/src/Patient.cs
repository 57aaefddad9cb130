/*
 * Describes a patient record mapped to the fsconnect_patient table. Stored columns are plain
 * properties, and display values are computed from them on each read. The attributes split the
 * members: Browsable(false) hides a property from property grids, Description supplies a display
 * label, and JsonIgnore, NotMapped and Computed keep the derived properties out of JSON, ORM
 * mapping and Dapper.Contrib writes. BMI, age, full name and gender text come from Weight, Height,
 * DateOfBirth, the names and Gender, so changing those inputs changes the display at once. Clone
 * builds a copy member by member, and ToString gives a compact identifying line.
 */
using Telvevan.FSConnect.Localization;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

#pragma warning disable 1591

namespace Telvevan.Core.Data
{
    /// <summary>
    /// The Table attribute names the database table this record maps to.
    /// </summary>
    [Table("fsconnect_patient")]
    public class Patient : ICloneable
    {
        /// <summary>
        /// Key marks ID as the primary key for mappers that honor DataAnnotations.
        /// </summary>
        [Browsable(false)]
        [Key]
        public int ID { get; set; }

        [Browsable(false)]
        public bool? Active { get; set; }

        [Browsable(false)]
        public string Origin { get; set; }

        [Browsable(false)]
        public string ESCloudID { get; set; }

        /// <summary>
        /// This is nullable: when it is missing, GetAge returns null and DisplayAge shows nothing.
        /// </summary>
        [Description("出生日期")]
        public DateTime? DateOfBirth { get; set; }

        [Browsable(false)]
        public string DicomAeTitle { get; set; }

        [Browsable(false)]
        public string DicomPatientUid { get; set; }

        [Browsable(false)]
        public string DsPatientUid { get; set; }

        [Browsable(false)]
        public string EmrMessageId { get; set; }

        /// <summary>
        /// Code has a Description, but Browsable(false) still keeps it out of property grids.
        /// </summary>
        [Browsable(false)]
        [Description("患者代码")]
        public string Code { get; set; }

        [Description("名")]
        public string FirstName { get; set; }

        [Description("姓")]
        public string LastName { get; set; }

        /// <summary>
        /// Gender is hidden itself and reaches the grid through DisplayGender instead.
        /// </summary>
        [Browsable(false)]
        public Gender? Gender { get; set; }

        /// <summary>
        /// BMI reads Height after scaling it by 0.01, and a null or zero Height makes BMI empty.
        /// </summary>
        [Description("身高")]
        public double? Height { get; set; }

        /// <summary>
        /// Weight feeds BMI, and values above 1000 are scaled by 0.001 first.
        /// </summary>
        [Description("体重")]
        public double? Weight { get; set; }

        [Description("医生")]
        public string Doctor { get; set; }

        [Description("联系方式")]
        public string Contact { get; set; }

        [Browsable(false)]
        public DateTime? Ts { get; set; }

        /// <summary>
        /// ToLocalTime treats a value of Unspecified kind as UTC, the text follows the current
        /// culture, and a null Ts gives a null string.
        /// </summary>
        [JsonIgnore]
        [NotMapped]
        [Dapper.Contrib.Extensions.Computed]
        [Browsable(false)]
        public string UpdateTime => Ts?.ToLocalTime().ToString();

        [Browsable(false)]
        public string HospitalCardNo { get; set; }

        [Browsable(false)]
        public string AeraCode { get; set; }

        [Browsable(false)]
        public string AeraName { get; set; }

        [Browsable(false)]
        public string CheckupPatientNo { get; set; }

        [Browsable(false)]
        public string DataField1 { get; set; }

        [Browsable(false)]
        public string DataField2 { get; set; }

        [Browsable(false)]
        public string LongDataField { get; set; }

        [Browsable(false)]
        public string ESPass { get; set; }

        [Description("BMI")]
        [Newtonsoft.Json.JsonIgnore]
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        [Dapper.Contrib.Extensions.Computed]
        public string BMI
        {
            get
            {
                // Without a weight the result is empty, and this is checked before Height.
                if (! Weight.HasValue) return string.Empty;
                // A null or zero height returns empty text, which avoids dividing by zero.
                if (Height != null && Height != 0)
                {
                    double bmi;
                    // Weights above 1000 are scaled by 0.001: 70000 with Height 175 gives 70 over
                    // 1.75 squared, which is 22.857, rounded to 22.9.
                    if (Weight > 1000)
                    {
                        var rawBmi = (Weight * 0.001) / ((Height * 0.01) * (Height * 0.01));
                        // Math.Round to one decimal rounds exact midpoints to even by default, and
                        // ToString uses the current culture.
                        bmi = Math.Round((double)rawBmi * 10 / 10, 1); ;
                        return bmi.ToString();
                    }
                    else
                    {
                        // Smaller weights are used unscaled, so 70 with Height 175 also gives
                        // 22.9.
                        var rawBmi = (Weight * 1) / ((Height * 0.01) * (Height * 0.01));
                        bmi = Math.Round((double)rawBmi * 10 / 10, 1); ;
                        return bmi.ToString();
                    }
                }
                // This is reached only when Height is null or zero.
                return string.Empty;
            }
            // Assignments are discarded, so the value can only come from Weight and Height.
            set { }
        }


        public string GetDisplayGender()
        {
            // A null Gender gives an empty string, and so does a null description.
            return Gender?.GetDescription() ?? string.Empty;
        }

        public string GetAge()
        {

            // A missing birth date gives null rather than empty text, so DisplayAge is null as
            // well.
            if (!this.DateOfBirth.HasValue) return null;
            var d = DateOfBirth.Value.Date;
            // Today is taken from UTC, so near midnight it can differ from the local date.
            DateTime now = DateTime.UtcNow.Date;
            int age = now.Year - d.Year;
            // The year difference drops by one while this year's birthday has not yet come, so a
            // difference of 24 gives 23 on the day before the birthday.
            if (now.Month < d.Month || now.Month == d.Month && now.Day < d.Day)
                age = age - 1;
            return age.ToString();
        }

        /// <summary>
        /// The last name comes first, followed by one space; null parts become empty, so two null
        /// names give a single space.
        /// </summary>
        [JsonIgnore]
        [NotMapped]
        [Dapper.Contrib.Extensions.Computed]
        [Description("姓名")]
        public string FullName => $"{ LastName} {FirstName}";

        /// <summary>
        /// This is recomputed through GetAge on every read.
        /// </summary>
        [JsonIgnore]
        [NotMapped]
        [Dapper.Contrib.Extensions.Computed]
        [Description("年龄")]
        public string DisplayAge => GetAge();

        /// <summary>
        /// This is recomputed through GetDisplayGender on every read.
        /// </summary>
        [JsonIgnore]
        [NotMapped]
        [Dapper.Contrib.Extensions.Computed]
        [Description("性别")]
        public string DisplayGender => GetDisplayGender();

        [Browsable(false)]
        public bool? IsDeleted { get; set; }

        [Browsable(false)]
        public string Remark { get; set; }

        /// <summary>
        /// Only DM_New carries a Description; DM and DMDate have no attributes, so property grids
        /// show them under their own names.
        /// </summary>
        [Description("糖尿病")]
        public IsOrNotEnum? DM_New { get; set; }
        public IsOrNotEnum? DM { get; set; }
        public DateTime? DMDate { get; set; }

        /// <summary>
        /// Returns a new Patient whose members are set from this one; strings and other references
        /// are shared, and the computed properties follow from the copied inputs.
        /// </summary>
        public object Clone()
        {
            return new Patient
            {
                ID = ID,
                Code = Code,
                ESCloudID = ESCloudID,
                FirstName = FirstName,
                LastName = LastName,
                Gender = Gender,
                Contact = Contact,
                DateOfBirth = DateOfBirth,
                Height = Height,
                Weight = Weight,
                Active = Active,
                DicomAeTitle = DicomAeTitle,
                DicomPatientUid = DicomPatientUid,
                Doctor = Doctor,
                DsPatientUid = DsPatientUid,
                EmrMessageId = EmrMessageId,
                Origin = Origin,
                Ts = Ts,
                AeraCode = AeraCode,
                AeraName = AeraName,
                HospitalCardNo = HospitalCardNo,
                CheckupPatientNo = CheckupPatientNo,
                DataField1 = DataField1,
                DataField2 = DataField2,
                LongDataField = LongDataField,
                ESPass = ESPass,
                IsDeleted = IsDeleted,
                Remark = Remark,
                DM_New = DM_New,
                DMDate = DMDate
            };
        }

        public override string ToString()
        {
            // FirstName and LastName are joined with no separator, unlike FullName, and
            // DateOfBirth uses the current culture's format.
            return $"[{ID}],{FirstName}{LastName},{Code}|{ESCloudID}|{DsPatientUid}|{DicomPatientUid},{GetDisplayGender()},{DateOfBirth}";
        }
    }
}
