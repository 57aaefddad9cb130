using System;

namespace Telvevan.FibroViewLite.Plugin
{
    /// <summary>
    /// Values combine as bits and are matched with HasFlag.
    /// </summary>
    [Flags]
    public enum PluginEventType
    {
        None = 0,
        Server = 1, // Running on server instead of client
        Client = 1 << 1, // Running on client instead of server
        ExamSelected = 1 << 2,
        ExamArrived = 1 << 3,
        ExamArchived = 1 << 4,
        PatientInfo = 1 << 5,
        BindPaitent = 1 << 6,
        ExamUpdated = 1 << 7,
        AfterInstalled = 1 << 8,
        BeforeUninstalled = 1 << 9,
        ServiceStarted = 1 << 10,
        LicenseChanged = 1 << 11,
        ConfigChanged = 1 << 12,
        ExamAssigned = 1 << 23,

        ReportPublished = 1 << 14,

        /// <summary>
        /// Contains the Server bit, so BatchPrint plugins also match plain Server events.
        /// </summary>
        BatchPrint = 1 << 13 | Server,

        // Names the callers and plugins use: aliases where one of the above is meant, so that a
        // plugin answers the event its caller raises; the next free bits otherwise.
        SerivceStart = ServiceStarted,
        NewExamArrived = ExamArrived,
        AfterLoadExam = ExamArrived,
        ExamDownloadedExam = ExamArrived,
        ExamFilesIntegrated = ExamArrived,
        ExamItemUpdated = ExamUpdated,
        ExamListRefreshed = ExamAssigned,
        ExamItemGotReport = ReportPublished,
        ConfigurationChange = ConfigChanged,
        ImportLicense = LicenseChanged,
        LicenseImport = LicenseChanged,
        LicenseUpdated = LicenseChanged,
        PatientSearchRequest = PatientInfo,
        Customer = PatientInfo,
        Print = BatchPrint,
        ExamListUploadNewExam = BatchPrint,
        /// <summary>
        /// Carries no bit of its own: desktop notifications add it to the event they carry.
        /// </summary>
        InternalMessage = None,
        ExamSave = 1 << 15,
        FileCreated = ExamSave,
        ExamPrint = 1 << 16,
        ExamFinished = 1 << 17,
        ExamReceived = 1 << 18,
        ExamValidated = 1 << 19,
        EMailResultSent = 1 << 20,
        ClinicalStudyAssociated = 1 << 21,
        ReportsScoped = 1 << 22,
        // AppTracker's scopes: the server's start, licence and configuration events.
        SystemComponentScoped = ServiceStarted,
        LicenseScoped = LicenseChanged,
        SettingsScoped = ConfigChanged
    }
}
