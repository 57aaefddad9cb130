/*
 * Shared enumerations for the data layer: report templates and usages, auth, worklist, report and
 * exam states, server events, QR code creation and parse options, device types and exam
 * attributes. Many members are aliases that share a number with another member, so one stored
 * value can come back under any of its names. Description, Display and LocalizedDescription
 * attributes attach text that reflection can read. The [Flags] types combine bits with |, and the
 * QR versions are fixed combinations of those bits.
 */
using Telvevan.Core.Data.PPEModel;
using Telvevan.FSConnect.Localization;
using MsgPack.Serialization;
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;

namespace Telvevan.Core.Data
{
    /// <summary>
    /// Values run 0 to 6 in sequence and do not line up with the Usage bits: Spleen is 1 here but 2
    /// in Usage, so casting one to the other does not convert it.
    /// </summary>
    public enum ReportTemplateType
    {
        [Description("肝脏")]
        Liver = 0,
        [Description("脾脏")]
        Spleen = 1,
        [Description("临床")]
        Clinical = 2,
        [Description("评分")]
        Score = 3,
        Combi = 4,
        Kidney = 5,
        Vctq = 6,
    }

    /// <summary>
    /// Bit flags that combine with |, for example Liver | PDF = 1 | 128 = 129. All covers only bits
    /// 1, 2, 4 and 8, so it equals 15; the bits from 16 upward lie outside it.
    /// </summary>
    [Flags]
    public enum Usage
    {
        None = 0,
        Liver = 1,
        Spleen = 2,
        Clinical = 4,
        Score = 8,
        All = Liver | Spleen | Clinical | Score,
        AiDiagnosis = 16,
        Abdomen = 32,
        FibroPortable = 64,
        PDF = 128,
        DOCX = 256,
        EMAIL = 512,
        Combi = 1024,
        Kidney = 2048,
        Vctq = 4096,

        // Names callers use for the members above.
        Indecent = None,
        /// <summary>
        /// Four names share the value 1 with Liver, and Spleenreport and ScoreReport share 2 and 8,
        /// so reading a stored 1 back may produce any of Liver's names.
        /// </summary>
        LiverModel = Liver,
        Report = Liver,
        Standard = Liver,
        Serialization = Liver,
        Spleenreport = Spleen,
        ScoreReport = Score,
    }


    /// <summary>
    /// The values are implicit, 0 to 3 in declaration order, so inserting a member before Year
    /// renumbers every member after it.
    /// </summary>
    public enum DateSelectorRange
    {
        Day,
        Week,
        Month,
        Year,
    }

    /// <summary>
    /// Only 0 and 1 exist; the four extra names each resolve to one of them.
    /// </summary>
    public enum IndicationVersion
    {
        [Description("Ver.2015(旧)")]
        Ver2015 = 0,
        [Description("Ver.2024(新)")]
        Ver2024 = 1,

        // Names callers use; each carries its member's description, since a name lookup of the
        // value may return the alias.
        [Description("Ver.2015(旧)")]
        Old = Ver2015,
        [Description("Ver.2015(旧)")]
        Standard = Ver2015,
        [Description("Ver.2024(新)")]
        New = Ver2024,
        [Description("Ver.2024(新)")]
        Advance = Ver2024,
    }

    /// <summary>
    /// The codes are grouped in blocks of a thousand, one name prefix per block, so code / 1000
    /// gives the block: RP_WrongPasswordOrRecoveryCode is 2004, and 2004 / 1000 = 2. None (0) lies
    /// outside every block.
    /// </summary>
    public enum AuthStatus
    {
        None = 0,

        LI_Success = 1001,
        LI_Error = 1002,
        LI_UserNotFound = 1003,
        LI_WrongPassword = 1004,
        LI_InvalidLicense = 1005,
        LI_InvalidParameter = 1006,

        LI_MigrateDataTask = 1007,
        LI_MySqlConnFail = 1008,        

        RP_Success = 2001,
        RP_Error = 2002,
        RP_UserNotFound = 2003,
        RP_WrongPasswordOrRecoveryCode = 2004,
        RP_NetworkDisconnected = 2005,
        RP_InvalidLicense = 2006,
        RP_InvalidParameter = 2007,

        LK_Success = 3001,
        LK_Error = 3002,

        LO_Success = 4001,
        LO_Error = 4002,

        /// <summary>
        /// Every alias below points into the 2000 block. Success equals RP_Success (2001), not
        /// LI_Success (1001) or LK_Success (3001), so comparing an LI_ or LK_ result with Success
        /// gives false.
        /// </summary>
        Success = RP_Success,
        成功 = RP_Success,
        ResetSuccess = RP_Success,
        ResetFailed = RP_Error,
        UserNotExist = RP_UserNotFound,
        PasswordIncorrect = RP_WrongPasswordOrRecoveryCode,
        LicenseInvalid = RP_InvalidLicense,
        ParameterError = RP_InvalidParameter,
    }

    /// <summary>
    /// Although marked [Flags], the members are consecutive numbers, not separate bits, so compare
    /// them with equality. Bitwise tests mix them up: DeviceConnected (3) holds the bits of both
    /// DbBackup (1) and DbBackupFinished (2).
    /// </summary>
    [Flags]
    public enum ServerEventType
    {
        None = 0,
        DbBackup = 1,

        DbBackupFinished = 2,

        DeviceConnected = 3,
        DeviceDisconnected = 4,
        DeviceUpdated = 5,

        /// <summary>
        /// Only the three mode members carry Display names that reflection can read.
        /// </summary>
        [Display(Name = "公益模式")]
        PublicWelfare = 6,
        [Display(Name = "试用模式")]
        Trial = 7,
        [Display(Name = "商用模式")]
        Business = 8,

        /// <summary>
        /// The first three names alias values 1, 2 and 5; numbering then resumes at 9 after
        /// Business (8) and runs to 22 without gaps.
        /// </summary>
        DataBaseBcakuping = DbBackup,
        DataBaseBcakupComplete = DbBackupFinished,
        DeviceChange = DeviceUpdated,
        Created = 9,
        Updated = 10,
        Deleted = 11,
        Config = 12,
        Device_Activation_Changed = 13,
        Device_Activation_Removed = 14,
        Device_Activation_Updated = 15,
        LicenseModeChanged = 16,
        LicenseUpdated = 17,
        MobileDevicesChanged = 18,
        InstitutionUsersChanged = 19,
        UserChange = 20,
        ReportingInfoChanged = 21,
        ParamChange = 22,
    }

    /// <summary>
    /// Real bit flags with no zero member, so default(ExamStatus) is 0 and has no name. New | Hide
    /// is 5 and prints as "New, Hide".
    /// </summary>
    [Flags]
    public enum ExamStatus
    {
        New = 0x1,
        Deleted = 0x2,
        Hide = 0x4,
    }

    public enum AxillaryLine
    {
        Anterior = 0,
        Median = 1,
        Posterior = 2,
    }

    /// <summary>
    /// AddOrUpdate is exactly Add | Update (1 | 2 = 3), so HasFlag(Add) and HasFlag(Update) are
    /// both true for it. SorceUpdate, Modify and Replace take the separate bits 4, 8 and 16.
    /// </summary>
    [Flags]
    public enum UpdateType
    {
        None = 0,
        Add = 1,
        Update = 2,
        AddOrUpdate = 3,
        SorceUpdate = 4,

        Create = Add,
        New = Add,
        Noraml = AddOrUpdate,
        Modify = 8,
        Replace = 16,
    }

    public enum ActionType
    {
        Channel = 0,
        Command = 1,
        Customize = 2,
    }

    /// <summary>
    /// Values run 0 to 9. The aliases Report and Batch repeat their member's Description, so a
    /// description lookup gives the same text whichever name is found; ExamResult through
    /// FibroMeter have no Description.
    /// </summary>
    public enum ActionDataType
    {
        [Description("FS报告（Exam）")]
        Exam = 0,
        [Description("预约（Worklist）")]
        Worklist = 1,
        [Description("患者（Patient）")]
        Patient = 2,
        [Description("评分（Score）")]
        Score = 3,
        [Description("FS-Score融合报告")]
        FS_Score = 4,

        [Description("FS报告（Exam）")]
        Report = Exam,
        [Description("FS-Score融合报告")]
        Batch = FS_Score,
        ExamResult = 5,
        AiReport = 6,
        BatchEvaluation = 7,
        FibroGas = 8,
        FibroMeter = 9,
    }

    /// <summary>
    /// Six aliases map onto the three values 0, 1 and 2, so a value read back can appear under any
    /// of those names.
    /// </summary>
    public enum MQType
    {
        IBMMQ7_5_0_3 = 0,
        IBMMQ8_0_0_4 = 1,
        BradeTixSDK = 2,

        IBM731 = IBMMQ7_5_0_3,
        IBM7_0_0_4 = IBMMQ7_5_0_3,
        MQ7_0_0_4 = IBMMQ7_5_0_3,
        YHMQ = BradeTixSDK,
        Dradebex = BradeTixSDK,
        DradeBex = BradeTixSDK,
    }

    /// <summary>
    /// XmlType sets the type name and namespace this enum gets when XmlSerializer writes it.
    /// </summary>
    [XmlType("worklistSTATUS", Namespace = "http://www.telvevan.example/hr/definition")]
    public enum WorklistStatus
    {
        [LocalizedDescription("Worklist_Status_Scheduled", typeof(Resources))]
        SCHEDULED,
        [LocalizedDescription("Worklist_Status_Done", typeof(Resources))]
        DONE,
        [LocalizedDescription("Worklist_Status_Canceled", typeof(Resources))]
        CANCELED,
        [LocalizedDescription("Worklist_Status_Reported", typeof(Resources))]
        REPORTED,
        [LocalizedDescription("Worklist_Status_New", typeof(Resources))]
        NEW,
        [LocalizedDescription("Worklist_Status_ReportRecalled", typeof(Resources))]
        REPORTRECALLED,

        /// <summary>
        /// The aliases repeat their member's LocalizedDescription key, so the localized text is the
        /// same whichever name a value resolves to.
        /// </summary>
        [LocalizedDescription("Worklist_Status_Scheduled", typeof(Resources))]
        Scheduled = SCHEDULED,
        [LocalizedDescription("Worklist_Status_Scheduled", typeof(Resources))]
        NotArrive = SCHEDULED,
        [LocalizedDescription("Worklist_Status_Scheduled", typeof(Resources))]
        Pending = SCHEDULED,
        [LocalizedDescription("Worklist_Status_Done", typeof(Resources))]
        Done = DONE,
        [LocalizedDescription("Worklist_Status_Done", typeof(Resources))]
        Completed = DONE,
        [LocalizedDescription("Worklist_Status_Done", typeof(Resources))]
        Finished = DONE,
        [LocalizedDescription("Worklist_Status_Done", typeof(Resources))]
        Finish = DONE,
        [LocalizedDescription("Worklist_Status_Canceled", typeof(Resources))]
        Canceled = CANCELED,
        [LocalizedDescription("Worklist_Status_Canceled", typeof(Resources))]
        Cancel = CANCELED,
        [LocalizedDescription("Worklist_Status_Reported", typeof(Resources))]
        Reported = REPORTED,
        [LocalizedDescription("Worklist_Status_Reported", typeof(Resources))]
        FinishAndReportPublished = REPORTED,
        [LocalizedDescription("Worklist_Status_New", typeof(Resources))]
        Inactive = NEW,
        [LocalizedDescription("Worklist_Status_New", typeof(Resources))]
        Initial = NEW,
        [LocalizedDescription("Worklist_Status_New", typeof(Resources))]
        NotFoundOnHospital = NEW,
        [LocalizedDescription("Worklist_Status_ReportRecalled", typeof(Resources))]
        Recalled = REPORTRECALLED,
        [LocalizedDescription("Worklist_Status_ReportRecalled", typeof(Resources))]
        ReportIsrecall = REPORTRECALLED,
        [LocalizedDescription("Worklist_Status_ReportRecalled", typeof(Resources))]
        ReportResend = REPORTRECALLED,
        [LocalizedDescription("Worklist_Status_Reported", typeof(Resources))]
        ReportCompleted = REPORTED,
        /// <summary>
        /// Values 6 to 12 carry no LocalizedDescription.
        /// </summary>
        InProgress = 6,
        Arrived = 7,
        Waiting = 8,
        Working = 9,
        Released = 10,
        Closed = 11,
        unknowm = 12,

        // Names 023 WorkListService uses (NotifyWorklistChange, Add); Suspended has no counterpart.
        [LocalizedDescription("Worklist_Status_Canceled", typeof(Resources))]
        Cancelled = CANCELED,
        /// <summary>
        /// Acquiring shares 6 with InProgress, ToBeFinished shares 4 with NEW, and Suspended takes
        /// the next free number, 13.
        /// </summary>
        Acquiring = InProgress,
        [LocalizedDescription("Worklist_Status_New", typeof(Resources))]
        ToBeFinished = NEW,
        Suspended = 13,
    }

    /// <summary>
    /// There are only five values: New 0, Published 1, Recalled 2, None 3 and Received 4. Every
    /// other name aliases one of the first three and repeats its Description. Because None is 3,
    /// default(ReportStatus) is New, not None.
    /// </summary>
    public enum ReportStatus
    {
        [Description("新建")]
        New = 0,

        [Description("已发布")]
        Published = 1,

        [Description("已召回")]
        Recalled = 2,

        [Description("新建")]
        Draft = New,
        [Description("新建")]
        Editing = New,
        [Description("新建")]
        Pending = New,
        [Description("新建")]
        UnPublish = New,
        [Description("新建")]
        ReportNonFinal = New,
        [Description("新建")]
        Reset = New,
        [Description("已发布")]
        Completed = Published,
        [Description("已发布")]
        Finish = Published,
        [Description("已发布")]
        HasBeenPublished = Published,
        [Description("已发布")]
        ReportFinal = Published,
        [Description("已发布")]
        Reported = Published,
        [Description("已发布")]
        Confirmed = Published,
        [Description("已发布")]
        Assigned = Published,
        [Description("已召回")]
        Recall = Recalled,
        [Description("已召回")]
        Recalling = Recalled,
        [Description("已召回")]
        Discarded = Recalled,
        None = 3,
        Received = 4,
    }
    /// <summary>
    /// Default aliases None (0), three names alias NewIndication (1), and ST takes 2.
    /// </summary>
    public enum ReportOtherType
    {
        None=0,
        NewIndication =1,

        Default = None,
        IsNewIndicationValue = NewIndication,
        ShouDong = NewIndication,
        NewEvaluationParameterReport = NewIndication,
        ST = 2,
    }

    public enum ScheduleType
    {
        Daily = 0,
        Weekly = 1,
        Monthly = 2
    }

    /// <summary>
    /// Only 0 and 1 exist, and CronTrigger aliases CustomScript (0), not CustomTrigger.
    /// </summary>
    public enum TaskTriggerEnum
    {
        CustomScript = 0,
        CustomTrigger = 1,

        Script = CustomScript,
        CronTrigger = CustomScript,
        Trigger = CustomTrigger,
        StartByTime = CustomTrigger,
    }

    /// <summary>
    /// Unknown (0) and Other (5) have no Display name; only the four typed members do.
    /// </summary>
    public enum ValueTypeEnum
    {
        Unknown = 0,
        [Display(Name = "字符型")]
        Text = 1,
        [Display(Name = "数值型")]
        Number = 2,
        [Display(Name = "时间型")]
        DateTime = 3,
        [Display(Name = "二进制")]
        Binary = 4,
        Other = 5,
    }

    /// <summary>
    /// Numbering starts at 1 with no zero member, so default(InstitutionImageTypeEnum) is 0 and
    /// matches neither Logo nor Sign. The last member aliases Sign (2).
    /// </summary>
    public enum InstitutionImageTypeEnum
    {
        Logo = 1,       //设置系统顶部医院台标图片
        Sign = 2,       //设置系统顶部医院签名信息图片
        电子签名 = Sign,
    }

    public enum DevicePropertyTypeEnum
    {
        [Description("设备绑定的机构")]
        BindInstitutionID = 0,
        [Description("外部系统参考ID")]
        ExternalId = 1,
    }

    public enum ExamStatisticInterval
    {
        Date = 0,
        Month = 1,
        Quarter = 2,
        Year = 3,
    }

    /// <summary>
    /// Each option bit is hidden from property browsers by Browsable(false); only V1 and Version8
    /// stay visible. V1 sets every bit from 0 to 15 except FromContent, CreateImageStream,
    /// CreateImageFile, xxx and Base64, so it equals 65535 − 16610 = 48925.
    /// </summary>
    [Flags]
    public enum ScoreQRCOdeCreationOptions
    {
        [Browsable(false)]
        FromObject = 1 << 0,
        [Browsable(false)]
        FromContent = 1 << 1,

        [Browsable(false)]
        Encrypt = 1 << 2,
        [Browsable(false)]
        Anonymously = 1 << 3,

        [Browsable(false)]
        CreateContent = 1 << 4,
        [Browsable(false)]
        CreateImageStream = 1 << 5,
        [Browsable(false)]
        CreateImageFile = 1 << 6,

        [Browsable(false)]
        xxx = 1 << 7,

        [Browsable(false)]
        UrlIncluded = 1 << 8,

        [Browsable(false)]
        Aes = 1 << 9,
        [Browsable(false)]
        FixedIV = 1 << 10,

        [Browsable(false)]
        MsgPack = 1 << 11,
        [Browsable(false)]
        Protobuf = 1 << 12,

        [Browsable(false)]
        Base32 = 1 << 13,
        [Browsable(false)]
        Base64 = 1 << 14,
        [Browsable(false)]
        UrlEncoded = 1 << 15,

        V1 = FromObject | Encrypt | Anonymously | CreateContent | UrlIncluded
            | Aes | FixedIV | MsgPack | Protobuf | Base32 | UrlEncoded,

        /// <summary>
        /// Version8 is bit 16 (65536), above every option bit, so adding it to V1 never overlaps.
        /// </summary>
        Version8 = 1 << 16,
    }

    /// <summary>
    /// Bits 0 to 15 match those of ScoreQRCOdeCreationOptions one for one; the two enums differ in
    /// their named versions and in what they put above bit 15.
    /// </summary>
    [Flags]
    public enum QRCodeCreationOptions
    {
        [Browsable(false)]
        FromObject = 1 << 0,
        [Browsable(false)]
        FromContent = 1 << 1,

        [Browsable(false)]
        Encrypt = 1 << 2,
        [Browsable(false)]
        Anonymously = 1 << 3,

        [Browsable(false)]
        CreateContent = 1 << 4,
        [Browsable(false)]
        CreateImageStream = 1 << 5,
        [Browsable(false)]
        CreateImageFile = 1 << 6,

        [Browsable(false)]
        xxx = 1 << 7,

        [Browsable(false)]
        UrlIncluded = 1 << 8,

        [Browsable(false)]
        Aes = 1 << 9,
        [Browsable(false)]
        FixedIV = 1 << 10,

        [Browsable(false)]
        MsgPack = 1 << 11,
        [Browsable(false)]
        Protobuf = 1 << 12,

        [Browsable(false)]
        Base32 = 1 << 13,
        [Browsable(false)]
        Base64 = 1 << 14,
        [Browsable(false)]
        UrlEncoded = 1 << 15,

        /// <summary>
        /// V1 = 1+4+16+256+512+1024+2048+16384+32768 = 53013, the only version here that uses
        /// Base64 without Base32.
        /// </summary>
        [LocalizedDescription("QRCodeVersion_V1", typeof(Resources))]
        V1 = FromObject | Encrypt | CreateContent | UrlIncluded
            | Aes | FixedIV | MsgPack | Base64 | UrlEncoded,

        /// <summary>
        /// V4 = 12053; it is V6 without Anonymously (8).
        /// </summary>
        [LocalizedDescription("QRCodeVersion_V4", typeof(Resources))]
        V4 = FromObject | Encrypt | CreateContent | UrlIncluded
            | Aes | FixedIV | MsgPack | Base32,

        /// <summary>
        /// V5 = 16157, which is V6 plus Protobuf (4096).
        /// </summary>
        [LocalizedDescription("QRCodeVersion_V5", typeof(Resources))]
        V5 = FromObject | Encrypt | Anonymously | CreateContent | UrlIncluded
            | Aes | FixedIV | MsgPack | Protobuf | Base32,

        /// <summary>
        /// V6 = 12061. Its bits all lie inside V7, and V7's bits and V5's bits all lie inside V9,
        /// so HasFlag(V6) is also true for V7 and V9. Tell versions apart with equality, or by
        /// testing the larger ones first.
        /// </summary>
        V6 = FromObject | Encrypt | Anonymously | CreateContent | UrlIncluded
            | Aes | FixedIV | MsgPack | Base32,

        /// <summary>
        /// V7 = 44829, which is V6 plus UrlEncoded (32768).
        /// </summary>
        V7 = FromObject | Encrypt | Anonymously | CreateContent | UrlIncluded
           | Aes | FixedIV | MsgPack | Base32 | UrlEncoded,

        /// <summary>
        /// V9 = 65309, which is V5 plus Base64 (16384) and UrlEncoded (32768).
        /// </summary>
        V9 = FromObject | Encrypt | Anonymously | CreateContent | UrlIncluded
              | Aes | FixedIV | MsgPack | Protobuf | Base32 | Base64 | UrlEncoded,

        // V6：兼容旧版本，不使用UrlEncoded
        // V7：注意：V7优先使用UrlEncoded

        [Browsable(false)]
        V3 = UrlIncluded,
        /// <summary>
        /// V2 and V7WHOSTMsg are the single bits 16 and 17 (65536 and 131072). V3 above is not a
        /// bit of its own but UrlIncluded's 256, so HasFlag(V3) is true for V1, V4, V5, V6, V7 and
        /// V9.
        /// </summary>
        V2 = 1 << 16,
        V7WHOSTMsg = 1 << 17,
    }

    /// <summary>
    /// A separate bit layout from the creation options: UrlIncluded is 8 here but 256 there, so
    /// values cannot be cast between them. Default = 2 | 4 | 8 = 14.
    /// </summary>
    [Flags]
    public enum QRCodeParseOptions
    {
        FromImage = 1 << 0,
        FromContent = 1 << 1,

        Encrypted = 1 << 2,

        UrlIncluded = 1 << 3,
        RestfulStyle = 1 << 4,

        Base32 = 1 << 5,
        Base64 = 1 << 6,

        VersionIncluded = 1 << 7,

        Default = FromContent | Encrypted | UrlIncluded,

        ApPost = 1 << 8,
        Adaptor = 1 << 9,
    }

    /// <summary>
    /// Members 1 to 10 each carry a DeviceTypeParams argument, and FS630 and FS630Prime share the
    /// same one, so that argument alone cannot tell them apart. Unknown (0) carries none.
    /// </summary>
    public enum DeviceType
    {
        Unknown = 0,
        [DeviceTypeParams("C")]
        FS502Touch = 1,
        [DeviceTypeParams("G")]
        FS530Compact = 2,
        [DeviceTypeParams("H")]
        FS430Mini = 3,
        [DeviceTypeParams("J")]
        FSPro = 4,
        [DeviceTypeParams("K")]
        FSHandy = 5,
        [DeviceTypeParams("L")]
        FS430MiniPlus = 6,
        [DeviceTypeParams("M")]
        FS630 = 7,
        [DeviceTypeParams("M")]
        FS630Prime = 8,
        [DeviceTypeParams("N")]
        FSQ = 9,
        [DeviceTypeParams("Z")]
        BdC = 10
    }

    /// <summary>
    /// Report keeps this value as a string property of the same name, not as this enum.
    /// </summary>
    public enum OptimalPositionFinding
    {
        Unknown = 0,

        Percussion = 1,

        Ultrasound = 2,

        AnatomicalLandmarks = 3,

        Other = 4,
    }

    public enum PatientPositioning
    {
        Unknown = 0,

        Supine = 1,

        PartiallyRotated = 2,

        Other = 3,
    }

    public enum MedicalIndexIllustrateEnum
    {
        AST = 1,
        ALT = 2,
        PLT = 3,
        TBIL = 4,
        ALB = 5,

        MedicalAST = AST,
        MedicalALT = ALT,
        MedicalPLT = PLT,
        Platelet = PLT,
        MedicalTBIL = TBIL,
        MedicalAlb = ALB,
    }

    /// <summary>
    /// Numbering starts at 1, so default(ScoreIllustrateEnum) is 0 and has no name.
    /// </summary>
    public enum ScoreIllustrateEnum
    {
        FAST = 1,
        AMAP = 2,
        FIB4 = 3,
        AGILE3 = 4,
        AGILE4 = 5,

        APRI = 6,
        GPR = 7,
    }

    public enum PatientType
    {
        [Telvevan.FSConnect.Localization.LocalizedDescription("PatientType_Status_Unknown", typeof(Telvevan.FSConnect.Localization.Resources))]
        Unknown = 0,
        [Telvevan.FSConnect.Localization.LocalizedDescription("PatientType_Status_InPatient", typeof(Telvevan.FSConnect.Localization.Resources))]
        InPatient = 1,
        [Telvevan.FSConnect.Localization.LocalizedDescription("PatientType_Status_OutPatient", typeof(Telvevan.FSConnect.Localization.Resources))]
        OutPatient = 2,
        [Telvevan.FSConnect.Localization.LocalizedDescription("PatientType_Status_BodyCheck", typeof(Telvevan.FSConnect.Localization.Resources))]
        BodyCheck = 3,
    }

    public enum OrderByExamsEnum
    {
        [Description("检查时间")] Date = 0,
        [Description("患者代码")] Code = 1,
    }

    /// <summary>
    /// Numbered 0 to 5 in sequence, unlike ExamType's bit values, so a cast between the two changes
    /// meaning: ExamType.S1 is 2, which is XL here.
    /// </summary>
    public enum BoxExaminationType
    {
        Unknown = 0,
        M = 1,
        XL = 2,
        S1 = 3,
        S2 = 4,
        Spleen = 5
    }

    public enum PublishStatusEnums
    {
        [Description("全部")]
        All = 0,
        [Description("已发布")]
        Published = 1,
        [Description("未发布")]
        NotPublished = 2,
    }

    /// <summary>
    /// The values are implicit, 0 to 4. Waitting and Error alias 0 and 3, and Pause takes 5, right
    /// after NotConnect (4).
    /// </summary>
    public enum MigratedataState
    {
        NotStarted,
        Doing,
        Success,
        Fail,
        NotConnect,

        Waitting = NotStarted,
        Error = Fail,
        Pause = 5,
    }

    /// <summary>
    /// The probe values are single bits but the enum has no [Flags], so a combination such as M |
    /// XL = 9 is allowed yet ToString prints "9" instead of names.
    /// </summary>
    public enum ExamType
    {
        Unknown = 0,
        ///<summary> M Probe </summary> 
        M = 1 << 0,
        ///<summary> S1 Probe </summary> 
        S1 = 1 << 1,
        ///<summary> Classic L Probe </summary> 
        L = 1 << 2,
        ///<summary> XL Probe </summary> 
        XL = 1 << 3,
        ///<summary> S2 Probe </summary> 
        S2 = 1 << 4,
        ///<summary> SP Probe </summary> 
        SP = 1 << 5,

        /// <summary>
        /// Four names alias SP (32); USA, Meeting, Pancreas and WAND continue with the bits 64 to
        /// 512.
        /// </summary>
        Spleen = SP,
        WaistSpleenExam = SP,
        GetSpleenStiffness = SP,
        SplenomegalyScanCAP = SP,
        USA = 1 << 6,
        Meeting = 1 << 7,
        Pancreas = 1 << 8,
        WAND = 1 << 9,
    }

    public enum FSASActions
    {
        None = 0,
        Login = 1,

        Config_FSASSetting = 2,
        Config_DateTime = 3,
        Config_Password = 4,
        Config_DICOM = 5,
        /// <summary>
        /// Config_DICOM and Config_FibroView are both 5, so they are one value and a name lookup of
        /// 5 may return either. The members after them go on from 6.
        /// </summary>
        Config_FibroView = 5,
        Config_Calibration = 6,
        Config_Special_Modes = 7,
        Config_Clinical = 8,
        Config_CAP = 9,
        Config_PPE = 10,
        Config_ClearLog = 11,
        Config_Open_CMD = 12,
        Config_Open_Explorer = 13,
        Config_Open_Control_Panel = 14,
        Config_Clear_Database = 15,
        Config_Open_DiskMgr = 16,
        Config_Launch_Exe = 17,

        PPE_Import_Exam = 18,
    }

    public enum CreateTypeEnum
    {
        InitCreate = 0,
        MigrateCreate = 1,
    }

    /// <summary>
    /// Numbering starts at 0 for Sixth, so the ordinal in a name is the value plus six; for
    /// example, Ninth is 3.
    /// </summary>
    public enum IntercostaleSpace
    {
        [Description("第六肋间隙")]
        Sixth = 0,
        [Description("第七肋间隙")]
        Seventh = 1,
        [Description("第八肋间隙")]
        Eighth = 2,
        [Description("第九肋间隙")]
        Ninth = 3,
    }

    public enum Organ
    {
        Liver = 0,
        Spleen = 1,
        SPLEEN = Spleen,
        Pancreas = 2,
    }


}
