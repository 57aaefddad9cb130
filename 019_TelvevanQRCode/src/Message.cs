/*
 * Defines the message classes carried in QR code content. Each class tags its fields with protobuf
 * member numbers that continue down the inheritance chain: Message uses 1 to 31, MessageEx 32 to
 * 35, MessageExEx 36 to 39, MessageExExEx 40 to 44 and MessageV7 45 to 49, so no two tags in a
 * chain collide. Some values are stored as compact integers. Read-only properties turn them back
 * into dates and decimals, and those properties carry no tag themselves.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using ProtoBuf;
using System;

namespace Telvevan.QRCode
{
    [ProtoContract]
    public class Message
    {
        [ProtoMember(1)]
        public string ESUID { get; set; }

        [ProtoMember(2)]
        public string FirstName { get; set; }

        [ProtoMember(3)]
        public string LastName { get; set; }

        [ProtoMember(4)]
        public int? DateOfBirthValue { get; set; }

        /// <summary>
        /// Base date for DateOfBirthValue, which counts days from it; it is static, so every
        /// instance shares one value.
        /// </summary>
        private static DateTime _2000 = new DateTime(2000, 1, 1);
        public DateTime? DateOfBirth
        {
            get { return GetDateOfBirthDateTime(); }
        }
        /// <summary>
        /// Returns null when no day count is stored; otherwise it adds that many days to the base
        /// date, so 0 gives the base date itself and a negative count lands before it.
        /// </summary>
        private DateTime? GetDateOfBirthDateTime()
        {
            if (DateOfBirthValue != null)
            {
                return _2000.AddDays((int)DateOfBirthValue);
            }
            return null;
        }

        [ProtoMember(5)]
        public Gender? Gender { get; set; }

        [ProtoMember(6)]
        public string Code { get; set; }

        [ProtoMember(7)]
        public double? Height { get; set; }

        [ProtoMember(8)]
        public double? Weight { get; set; }

        [ProtoMember(9)]
        public PatientPositioning? PatientPositioning { get; set; }

        [ProtoMember(10)]
        public OptimalPositionFinding? OptimalPositionFinding { get; set; }

        [ProtoMember(11)]
        public bool? NarrowIntercostalSpace { get; set; }

        [ProtoMember(12)]
        public bool? ThickPanniculus { get; set; }

        [ProtoMember(13)]
        public bool? SuboptimalUltrasound { get; set; }

        [ProtoMember(14)]
        public bool? MajorVascularStructures { get; set; }

        [ProtoMember(15)]
        public bool? AppropriateFastingConditions { get; set; }

        [ProtoMember(16)]
        public string ReferringPhysician { get; set; }

        [ProtoMember(17)]
        public string ExamUID { get; set; }

        public DateTime? Date
        {
            get { return GetDate(); }
        }
        /// <summary>
        /// Reads the exam timestamp out of ExamUID. It tries an underscore-separated form first and
        /// then a hyphen-separated one, each with eight date digits followed by six time digits,
        /// and AllowWhiteSpaces lets surrounding spaces pass. Any other text, or a null or empty
        /// ExamUID, yields null rather than throwing.
        /// </summary>
        public DateTime? GetDate()
        {
            if (!string.IsNullOrEmpty(ExamUID))
            {
                DateTime dt;
                if (DateTime.TryParseExact(ExamUID,
                                "yyyyMMdd_HHmmss",
                                System.Threading.Thread.CurrentThread.CurrentCulture,
                                System.Globalization.DateTimeStyles.AllowWhiteSpaces,
                                out dt))
                {
                    return dt;
                }
                else if (DateTime.TryParseExact(ExamUID,
                                "yyyyMMdd-HHmmss",
                                System.Threading.Thread.CurrentThread.CurrentCulture,
                                System.Globalization.DateTimeStyles.AllowWhiteSpaces,
                                out dt))
                {
                    return dt;
                }
                return null;
            }
            return null;
        }

        [ProtoMember(18)]
        public ExamType? ExamType { get; set; }

        [ProtoMember(19)]
        public int? StiffnessMedianValue { get; set; }

        /// <summary>
        /// The stored integer counts tenths, so 55 becomes 5.5; a null value stays null because the
        /// division is lifted over int?.
        /// </summary>
        public double? StiffnessMedian
        {
            get { return StiffnessMedianValue / 10.0; }
        }

        [ProtoMember(20)]
        public int? StiffnessIQRValue { get; set; }

        /// <summary>
        /// Uses the same tenths scaling as StiffnessMedian, so 73 becomes 7.3.
        /// </summary>
        public double? StiffnessIQR
        {
            get { return StiffnessIQRValue / 10.0; }
        }

        [ProtoMember(21)]
        public int? CAPMedian { get; set; }

        [ProtoMember(22)]
        public int? CAPIQR { get; set; }

        [ProtoMember(23)]
        public double? ShearWaveSpeedMedian { get; set; }

        [ProtoMember(24)]
        public int? NumberOfMeasureTotal { get; set; }

        [ProtoMember(25)]
        public int? NumberOfMeasureValid { get; set; }

        [ProtoMember(26)]
        public string DeviceSerialNumber { get; set; }

        [ProtoMember(27)]
        public string DeviceModel { get; set; }

        [ProtoMember(28)]
        public string InstitutionId { get; set; }

        [ProtoMember(29)]
        public bool? IsAnonymousDateOfBirth { get; set; }

        [ProtoMember(30)]
        public string ContactNumber { get; set; }

        [ProtoMember(31)]
        public string Comments { get; set; }

        
    }

    /// <summary>
    /// Adds fields 32 to 35 on top of Message; IsEnhancedCAP is a plain bool, so it always has a
    /// value and defaults to false.
    /// </summary>
    public class MessageEx : Message
    {
        [ProtoMember(32)]
        public bool IsEnhancedCAP { get; set; }

        [ProtoMember(33)]
        public int? CAPMean { get; set; }

        [ProtoMember(34)]
        public int? CAPSD { get; set; }

        [ProtoMember(35)]
        public int? EnhancedCapProgress { get; set; }
    }

    public class MessageExEx : MessageEx
    {
        [ProtoMember(36)]
        public int? PatientESPass { get; set; }
        [ProtoMember(37)]
        public int? PhysicianESPass { get; set; }
        [ProtoMember(38)]
        public int? OperatorESPass { get; set; }
        [ProtoMember(39)]
        public string ReferenceId { get; set; }
    }

    public class MessageExExEx : MessageExEx
    {
        [ProtoMember(40)]
        public string Fast { get; set; }
        [ProtoMember(41)]
        public string FIB4 { get; set; }
        [ProtoMember(42)]
        public string AMAP { get; set; }

        [ProtoMember(43)]
        public string Agile3 { get; set; }

        [ProtoMember(44)]
        public string Agile4 { get; set; }

    }

    /// <summary>
    /// Only fields 45 to 49 are tagged here; the seven string properties from PatientBirthDate
    /// onward carry no ProtoMember attribute, unlike every other stored field in the chain.
    /// </summary>
    public class MessageV7 : MessageExExEx
    {
        [ProtoMember(45)]
        public string ExternalCode { get; set; }
        [ProtoMember(46)]
        public string OperatorECode { get; set; }
        [ProtoMember(47)]
        public string AuditECode { get; set; }
        [ProtoMember(48)]
        public string Indication { get; set; }
        [ProtoMember(49)]
        public string InstitutionECode { get; set; }
        public string PatientBirthDate { get; set; }
        public string ExamDate { get; set; }
        public string AST { get; set; }
        public string ALT { get; set; }
        public string PLT { get; set; }
        public string TBIL { get; set; }
        public string ALB { get; set; }
    }
}
