/*
 * Protobuf-net message for one exam result and its patient: Message numbers fields 1–31 and a
 * chain of subclasses adds tags 32–49, then untagged members in MessageV7, MessageV8 and
 * MessageV9. Several read-only properties derive their values on each read: birth date from a day
 * offset from the start of 2000, exam time from the ExamUID text, and stiffness values from
 * integers stored in tenths. The two newest classes branch separately from MessageV7, and each
 * declares its own IsScoreReport.
 */
using ProtoBuf;
using System;

namespace Telvevan.Core.Data
{
    [ProtoContract]
    public class Message
    {
        public Message()
        {
            ;
        }

        /// <summary>
        /// ProtoMember numbers are the wire tags; changing or reusing one makes existing payloads
        /// decode into the wrong fields.
        /// </summary>
        [ProtoMember(1)]
        public string ESUID { get; set; }
        [ProtoMember(2)]
        public string FirstName { get; set; }
        [ProtoMember(3)]
        public string LastName { get; set; }
        /// <summary>
        /// Has no tag and no setter; it is recomputed from DateOfBirthValue on every read, so
        /// setting that value is the only way to change it.
        /// </summary>
        public Nullable<DateTime> DateOfBirth { get { return GetDateOfBirthDateTime(); } }
        /// <summary>
        /// Days since the start of 2000: 0 gives that day, 366 lands exactly one year later because
        /// 2000 is a leap year, and negative values reach earlier days.
        /// </summary>
        [ProtoMember(4)]
        public int? DateOfBirthValue { get; set; }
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
        /// <summary>
        /// Base day for DateOfBirthValue offsets, created with unspecified DateTimeKind.
        /// </summary>
        private static DateTime _2000 = new DateTime(2000, 1, 1);
        private Nullable<DateTime> GetDateOfBirthDateTime()
        {
            if (DateOfBirthValue.HasValue)
            {
                // AddDays throws ArgumentOutOfRangeException if the offset lands outside the
                // DateTime range.
                return _2000.AddDays(DateOfBirthValue.Value);
            }
            else
            {
                return null;
            }
        }
        public Nullable<DateTime> Date { get { return GetDate(); } }
        /// <summary>
        /// Tries the underscore form and then the hyphen form of an eight-digit date followed by a
        /// six-digit time, both parsed with the current thread culture and with surrounding
        /// whitespace allowed; any other text, or an empty or null ExamUID, gives null.
        /// </summary>
        public Nullable<DateTime> GetDate()
        {
            if (!string.IsNullOrEmpty(ExamUID))
            {
                DateTime dateTime;
                if (DateTime.TryParseExact(ExamUID, "yyyyMMdd_HHmmss", System.Threading.Thread.CurrentThread.CurrentCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out dateTime))
                {
                    return dateTime;
                }
                if (DateTime.TryParseExact(ExamUID, "yyyyMMdd-HHmmss", System.Threading.Thread.CurrentThread.CurrentCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out dateTime))
                {
                    return dateTime;
                }
                return null;
            }
            else
            {
                return null;
            }
        }

        [ProtoMember(18)]
        public ExamType? ExamType { get; set; }
        [ProtoMember(19)]
        public int? StiffnessMedianValue { get; set; }
        /// <summary>
        /// Stored in tenths: StiffnessMedianValue 55 gives 5.5, and a null value stays null through
        /// the lifted division.
        /// </summary>
        public Nullable<double> StiffnessMedian { get { return StiffnessMedianValue / 10d; } }
        [ProtoMember(20)]
        public int? StiffnessIQRValue { get; set; }
        /// <summary>
        /// Same tenths scaling as StiffnessMedian, so 12 gives 1.2.
        /// </summary>
        public Nullable<double> StiffnessIQR { get { return StiffnessIQRValue / 10d; } }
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
    /// Extends Message with enhanced-CAP fields on tags 32–35, continuing the base numbering so no
    /// tag repeats.
    /// </summary>
    public class MessageEx : Message
    {
        public MessageEx()
        {
            ;
        }
        [ProtoMember(32)]
        public bool IsEnhancedCAP { get; set; }
        [ProtoMember(33)]
        public int? CAPMean { get; set; }
        [ProtoMember(34)]
        public int? CAPSD { get; set; }
        [ProtoMember(35)]
        public int? EnhancedCapProgress { get; set; }
    }

    /// <summary>
    /// Adds three nullable pass numbers and a reference ID on tags 36–39.
    /// </summary>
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

    /// <summary>
    /// Adds five score values on tags 40–44, held as strings rather than numbers.
    /// </summary>
    public class MessageExExEx : MessageExEx
    {
        public MessageExExEx()
        {
            ;
        }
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
    /// Adds external codes and an indication on tags 45–49; PatientBirthDate and ExamDate carry no
    /// tag, unlike the rest.
    /// </summary>
    public class MessageV7 : MessageExExEx
    {
        public MessageV7()
        {
            ;
        }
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
        /// <summary>
        /// Plain strings set directly, separate from the derived DateOfBirth and Date.
        /// </summary>
        public string PatientBirthDate { get; set; }
        public string ExamDate { get; set; }
    }

    /// <summary>
    /// Adds lab values and a score time as untagged strings, plus an IsScoreReport flag that
    /// defaults to false.
    /// </summary>
    public class MessageV8 : MessageV7
    {
        public MessageV8()
        {
            ;
        }
        /// <summary>
        /// FibroMax AminoTransferase AST
        /// </summary>
        public string AST { get; set; }
        /// <summary>
        /// FibroMax AlanineAminotransferase ALT
        /// </summary>
        public string ALT { get; set; }
        /// <summary>
        /// FibroMax Platelets PLT
        /// </summary>
        public string PLT { get; set; }
        /// <summary>
        /// FibroMax Total Bilirubin TBIL
        /// </summary>
        public string TBIL { get; set; }
        /// <summary>
        /// FibroMax Albumin ALB
        /// </summary>
        public string ALB { get; set; }
        /// <summary>
        /// FibroMax 指标计时时间 ScoreTime
        /// </summary>
        public string ScoreTime { get; set; }

        /// <summary>
        /// 扫描 6 个肝病指标
        /// </summary>
        public bool IsScoreReport { get; set; } = false;

    }

    /// <summary>
    /// A sibling of MessageV8 rather than its subclass, so it has none of the lab fields and
    /// declares its own IsScoreReport; all its members are untagged and grouped into common, Scale
    /// and Script regions.
    /// </summary>
    public class MessageV9 : MessageV7
    {
        #region 通用参数

        /// <summary>
        /// 获取监测报告中的检查唯一ID
        /// </summary>
        public string ExamPPEKeyUID { get; set; }

        /// <summary>
        /// 患者ID、医生ID、操作者ID拼接
        /// </summary>
        public string PPEKey { get; set; }

        #endregion

        #region Scale 特定参数

        ///<summary>
        ///适应症：true 为新增 ，false 为启用设置
        /// </summary>
        public bool IsNewIndication { get; set; } = false;
        /// <summary>
        /// 适应症 Key 值
        /// </summary>
        public string IndicationKey { get; set; }
        /// <summary>
        /// 适应症名到，多个以 , 分割
        /// </summary>
        public string Indications { get; set; }

        /// <summary>
        /// 适应症 Code 值， 对应新增适应症里的 [HIS/EMR 编码] 列
        /// </summary>
        public string IndicationExternalId { get; set; }

        /// <summary>
        /// 扫描 6 个肝病指标
        /// </summary>
        public bool IsScoreReport { get; set; } = false;

        /// <summary>
        /// 研究对象ID
        /// </summary>
        public string EDCSubjectID { get; set; }

        /// <summary>
        /// 临床项目ID
        /// </summary>
        public string EDCProjectID { get; set; }

        /// <summary>
        /// 访视ID
        /// </summary>
        public string EDCFollowUpID { get; set; }
        #endregion

        #region Script 特定参数
        /// <summary>
        /// 工单Uid
        /// </summary>
        public string WorklistUID { get; set; }

        #endregion
    }
}
