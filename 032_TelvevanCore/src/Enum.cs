using Telvevan.FSConnect.Localization;
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Telvevan.Core
{

    /// <summary>
    /// The numbers are stored values: CRACKED is 4 and 3 is unused, so do not renumber.
    /// </summary>
    public enum ActivationStatus
    {
        [LocalizedDescription("License_Status_Undefined", typeof(Resources))]
        UNDEFINED,
        [LocalizedDescription("License_Status_Valid", typeof(Resources))]
        VALID,
        [LocalizedDescription("License_Status_Invalid", typeof(Resources))]
        INVALID,
        [LocalizedDescription("License_Status_Cracked", typeof(Resources))]
        CRACKED = 4

    }


    /// <summary>
    /// Other is pinned at 99. New members must go before it, or they will take 100 and up.
    /// </summary>
    public enum CommandType
    {
        Unknown,
        PublishExamReport,
        WorklistPatientArrived,
        WorklistCanceled,
        WorklistAppointmentMade,
        ReportRecalled,
        ExamArrived,
        PatientAssigned,
        WorklistExamDone,
        SearchAppointment,
        DeletetExam,
        PublishScoreReport,
        RecallScoreReport,
        PublishFSScoreReport,

        // Commands the senders and listeners use. The member name is the message type a channel
        // listens for (Type.ToString()), so each has its own number.
        CreateExamRecord,
        DeleteExamRecord,
        SendExamMsgToOper,
        UploadReport,
        RecallReport,
        GetExamBasic,
        WorklistOperationMessage,
        Appointment,
        Arriving,
        Cancel,
        ReportPublish,
        FetchReportData,
        ImagePublish,
        WorklistPublish,
        ScorePublish,
        PreviewReport,
        SyncPatientsWL,
        ImageCopy,
        CreateNewReport,
        GetEquipmentParameters,
        IsShowPatientInfoInReport,
        ShowDeviceAndOperator,
        IsEnableShowFatigueWarningInReport,
        IsShowFatigueWarning,
        ShowCartAndHospital,
        IsShowTechQuality,
        IsShowMeasurementInProgress,
        IsShowQrCode,

        Other = 99
    }

    /// <summary>
    /// Only the listed bit values are defined; an edition combination is a bitwise OR of them.
    /// </summary>
    [Flags]
    public enum ConnectType
    {
        [Display(Name = "单机版")]
        Stand_alone_edition = 2,//单机版
        [Display(Name = "网络版")]
        Online_edition = 1 << 2,//网络版
        [Display(Name = "超声版")]
        Ultrasonic_edition = 1 << 3,//超声
        [Display(Name = "专家版")]
        Expert_edition = 1 << 4//专家版 
    }
 
    public enum InstitutionType
    {
        [Description("未定级")]
        NotRated = 0,            // 未定级
        [Description("基层医疗机构")]
        PrimaryInstitution = 10,  // 基层医疗机构
        [Description("定点医疗机构")]
        DesignatedInstitution = 20, // 定点医疗机构

        DAS = 30,

        Hospital = 40,

        // Name callers use for the member above.
        Default = NotRated,
    }

    /// <summary>
    /// Each mode is its own bit, so modes can be combined.
    /// </summary>
    [Flags]
    public enum LicenseModeEnum
    {
        [Display(Name = "公益模式")]
        PublicWelfare = 1 << 0,     // 公益模式  0b001
        [Display(Name = "试用模式")]
        Trial = 1 << 1,             // 试用模式    0b010
        [Display(Name = "商用模式")]
        Business = 1 << 2,          // 商用模式    0b100

        // Modes callers use that have no member above, each with its own bit.
        PaidCapacity = 1 << 3,
        PaidExam = 1 << 4,
        Unmetered = 1 << 5,
        Local = 1 << 6,
        Self = 1 << 7,
        Remote = 1 << 8,
        Professional = 1 << 9,
        Default = 1 << 10,
        Activated = 1 << 11,
        Record_Network = 1 << 12,
        Fentavel = 1 << 13,
        Full = 1 << 14,
        LHM = 1 << 15,
        Onsite = 1 << 16,
        Offline = 1 << 17,
        Basic = 1 << 18,
        LowCorporatePrice = 1 << 19,
        zhc = 1 << 20,

        None = 0,

        // Names callers use for the members above.
        Unknown = None,
        PublicWelFareMode = PublicWelfare,
        szjk = PublicWelfare,
        OpenSource = PublicWelfare,
        Normal = PublicWelfare,
        TrialMode = Trial
    }

    /// <summary>
    /// These role code strings are meant for IsInRole checks.
    /// </summary>
    public static class RoleCodes
    {
        public const string Service = "service";
        public const string Administrator = "administrator";
        public const string Operator = "operator";
        public const string Manufacturer = "manufacturer";
    }

    /// <summary>
    /// Each role uses its own bit; a user with several roles has the OR of their bits.
    /// </summary>
    [Flags]
    public enum RoleEnum
    {
        [Description("无")]
        None = 0,                 //无
        [Description("操作者")]
        Operator = 1 << 0,             //操作者 2^0
        [Description("基层医生")]
        PrimaryDoctors = 1 << 1,       //基层医生 2^1

        [Description("定点医院医生")]
        DesignatedHospitalDoctors = 1 << 2,    //定点医院医生

        [Description("管理员")]
        Administrator = 1 << 3,          //管理员

        [Description("服务商")]
        Service = 1 << 4,             //服务商
        [Description("分析医生")]
        AnalyticalDoctor = 1 << 5,      //数据分析医生

        [Description("采集医生")]
        CollectionDoctor = 1 << 6,   //采集医生

        /// <summary>
        /// Manufacturer is the union of all the other role bits (127), so it passes a HasFlag test
        /// for any single role.
        /// </summary>
        [Description("制造商")]
        Manufacturer = PrimaryDoctors | DesignatedHospitalDoctors | Administrator | Service | CollectionDoctor | AnalyticalDoctor | Operator, //制造商

        // Roles the user management views use. Role codes are compared with member names, so
        // each has its own bit.
        REC = 1 << 7,
        APP_MGR = 1 << 8,
        SYS_MGR = 1 << 9,
        访客 = 1 << 10,
        专家 = 1 << 11,
        系统管理员 = 1 << 12,

    }


    public enum UserStatus 
    {
        NotLogin,
        Logon,
        Locked,
        Normal,

        // Names callers use for the members above.
        NotLogged = NotLogin,
        Login = Logon,
        LoggedIn = Logon,
        Logged = Logon,
    }

}
