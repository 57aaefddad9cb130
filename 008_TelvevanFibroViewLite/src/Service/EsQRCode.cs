using MsgPack.Serialization;

namespace Telvevan.FibroViewLite.Service
{
    /// <summary>
    /// QR Code V3
    /// </summary>
    public class EsQRCode
    {
        /// <summary>
        /// Gets or sets the first name.
        /// </summary>
        /// <value>
        /// The first name.
        /// </value>
        [MessagePackMember(0)]
        public string FirstName { get; set; }
        /// <summary>
        /// Gets or sets the last name.
        /// </summary>
        /// <value>
        /// The last name.
        /// </value>
        [MessagePackMember(1)]
        public string LastName { get; set; }
        /// <summary>
        /// Gets or sets the birth date.
        /// </summary>
        /// <value>
        /// The birth date.
        /// </value>
        [MessagePackMember(2)]
        public int? BirthDate { get; set; }
        /// <summary>
        /// Gets or sets the gender.
        /// </summary>
        /// <value>
        /// The gender.
        /// </value>
        [MessagePackMember(3)]
        public char? Gender { get; set; }
        /// <summary>
        /// Gets or sets the code. Exam Code.
        /// </summary>
        /// <value>
        /// The code.
        /// </value>
        [MessagePackMember(4)]
        public string Code { get; set; }
        /// <summary>
        /// Gets or sets the study code.
        /// </summary>
        /// <value>
        /// The study code.
        /// </value>
        [MessagePackMember(5)]
        public string StudyCode { get; set; }
        /// <summary>
        /// Gets or sets the patient code.
        /// </summary>
        /// <value>
        /// The patient code.
        /// </value>
        [MessagePackMember(6)]
        public string PatientCode { get; set; }

        /// <summary>
        /// Gets or sets the exam UID.
        /// </summary>
        /// <value>
        /// The exam UID.
        /// </value>
        [MessagePackMember(7)]
        public string ExamUID { get; set; }

        /// <summary>
        /// Gets or sets the height.
        /// </summary>
        /// <value>
        /// The height.
        /// </value>
        [MessagePackMember(8)]
        public int? Height { get; set; }
        /// <summary>
        /// Gets or sets the weight.
        /// </summary>
        /// <value>
        /// The weight.
        /// </value>
        [MessagePackMember(9)]
        public int? Weight { get; set; }
        /// <summary>
        /// Gets or sets the indication.
        /// </summary>
        /// <value>
        /// The indication.
        /// </value>
        [MessagePackMember(10)]
        public string Indication { get; set; }
        /// <summary>
        /// Gets or sets the operator.
        /// </summary>
        /// <value>
        /// The operator.
        /// </value>
        [MessagePackMember(11)]
        public string Operator { get; set; }
        /// <summary>
        /// Gets or sets the reference physician.
        /// </summary>
        /// <value>
        /// The reference physician.
        /// </value>
        [MessagePackMember(12)]
        public string RefPhysician { get; set; }
        /// <summary>
        /// Gets or sets the type of the exam.
        /// </summary>
        /// <value>
        /// The type of the exam.
        /// </value>
        [MessagePackMember(13)]
        public string ExamType { get; set; }
        /// <summary>
        /// Gets or sets the stiff medium.
        /// </summary>
        /// <value>
        /// The stiff medium.
        /// </value>
        [MessagePackMember(14)]
        public int? StiffMedian { get; set; }
        /// <summary>
        /// Gets or sets the stiff interquartile range.
        /// </summary>
        /// <value>
        /// The stiff IQR.
        /// </value>
        [MessagePackMember(15)]
        public int? StiffIQR { get; set; }
        /// <summary>
        /// Gets or sets the cap medium.
        /// </summary>
        /// <value>
        /// The cap medium.
        /// </value>
        [MessagePackMember(16)]
        public int? CapMedian { get; set; }
        /// <summary>
        /// Gets or sets the cap interquartile range.
        /// </summary>
        /// <value>
        /// The cap IQR.
        /// </value>
        [MessagePackMember(17)]
        public int? CapIQR { get; set; }
        /// <summary>
        /// Gets or sets the sw speed median.
        /// </summary>
        /// <value>
        /// The sw speed median.
        /// </value>
        [MessagePackMember(18)]
        public int? SwSpeedMedian { get; set; }
        /// <summary>
        /// Gets or sets the total measure number.
        /// </summary>
        /// <value>
        /// The total measure number.
        /// </value>
        [MessagePackMember(19)]
        public int? TotalMeasureNum { get; set; }
        /// <summary>
        /// Gets or sets the valid measure number.
        /// </summary>
        /// <value>
        /// The valid measure number.
        /// </value>
        [MessagePackMember(20)]
        public int? ValidMeasureNum { get; set; }
        /// <summary>
        /// Gets or sets the type of the device.
        /// </summary>
        /// <value>
        /// The type of the device.
        /// </value>
        [MessagePackMember(21)]
        public char DeviceModel { get; set; }
        /// <summary>
        /// Gets or sets the inistitution.
        /// </summary>
        /// <value>
        /// The inistitution.
        /// </value>
        [MessagePackMember(22)]
        public string Inistitution { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this instance is data anonymous.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is data anonymous; otherwise, <c>false</c>.
        /// </value>
        [MessagePackMember(23)]
        public bool? IsDataAnonymous { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this instance is cap enabled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is cap enabled; otherwise, <c>false</c>.
        /// </value>
        [MessagePackMember(24)]
        public bool? IsCapEnabled { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this instance is proble calibrated.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is proble calibrated; otherwise, <c>false</c>.
        /// </value>
        [MessagePackMember(25)]
        public bool? IsProbleCalibrated { get; set; }
        /// <summary>
        /// Gets or sets the software version.
        /// </summary>
        /// <value>
        /// The software version.
        /// </value>
        [MessagePackMember(26)]
        public string SoftwareVersion { get; set; }
    }
}
