/*
 * Lists the outbound methods a processor reports through its Type property, with primary members
 * numbered 0 to 9. Each primary has a description, which is localized except on IbmMqNewPublisher.
 * The alias names after them reuse a primary's number and description, and Browsable(false) keeps
 * them out of any list that honours it. Parsing an alias name gives its primary's value.
 */
using Telvevan.FSConnect.Localization;
using System.ComponentModel;

namespace Telvevan.Core.Connectivity
{
    /// <summary>
    /// The number is the identity. ToString on a value that has aliases may return any of its
    /// names, so a name written out and read back maps to the same number but may not match the
    /// primary spelling.
    /// </summary>
    public enum OutBoundMethod
    {
        [LocalizedDescription("Connectivity_OutBound_NoOperation", typeof(Resources))]
        NoOperation = 0,

        [LocalizedDescription("Connectivity_OutBound_DbWriter", typeof(Resources))]
        DatabaseWriter = 1,

        [LocalizedDescription("Connectivity_OutBound_FileWriter", typeof(Resources))]
        FileWriter = 2,

        [LocalizedDescription("Connectivity_OutBound_FsWorklistWriter", typeof(Resources))]
        FsWorlistWriter = 3,

        [LocalizedDescription("Connectivity_OutBound_HttpAction", typeof(Resources))]
        HttpAction = 4,

        [LocalizedDescription("Connectivity_OutBound_IbmMqPublisher", typeof(Resources))]
        IbmMqPublisher = 5,

        [LocalizedDescription("Connectivity_OutBound_DicomReportPublisher", typeof(Resources))]
        DicomReportPublisher = 6,

        [LocalizedDescription("Connectivity_OutBound_MLLPClientPublisher", typeof(Resources))]
        MLLPClientPublisher = 7,

        [LocalizedDescription("Connectivity_OutBound_ESCloudExamPublisher", typeof(Resources))]
        ESCloudExamPublisher = 8,

        /// <summary>
        /// Carries a plain Description with literal text instead of a resource key, as do its three
        /// aliases at the end.
        /// </summary>
        [Description("新IBMMQ消息发送")]
        IbmMqNewPublisher = 9,

        // Names the processors, the channel factory and the editors use for the members above.
        // They are hidden from the method lists and carry the same description.
        [Browsable(false), LocalizedDescription("Connectivity_OutBound_NoOperation", typeof(Resources))]
        None = NoOperation,

        [Browsable(false), LocalizedDescription("Connectivity_OutBound_DbWriter", typeof(Resources))]
        DbWriter = DatabaseWriter,

        [Browsable(false), LocalizedDescription("Connectivity_OutBound_DbWriter", typeof(Resources))]
        Dbedit = DatabaseWriter,

        [Browsable(false), LocalizedDescription("Connectivity_OutBound_FileWriter", typeof(Resources))]
        HL7fileWriter = FileWriter,

        [Browsable(false), LocalizedDescription("Connectivity_OutBound_FsWorklistWriter", typeof(Resources))]
        WorklistWriter = FsWorlistWriter,

        [Browsable(false), LocalizedDescription("Connectivity_OutBound_FsWorklistWriter", typeof(Resources))]
        ESCloudWorklistWriter = FsWorlistWriter,

        /// <summary>
        /// DBWriter differs from DbWriter above only in case, yet it holds 3 (FsWorlistWriter)
        /// while DbWriter holds 1 (DatabaseWriter). Only a case-sensitive name lookup keeps the two
        /// apart.
        /// </summary>
        [Browsable(false), LocalizedDescription("Connectivity_OutBound_FsWorklistWriter", typeof(Resources))]
        DBWriter = FsWorlistWriter,

        /// <summary>
        /// FsConnect here holds 3, while InBoundMethod has its own FsConnect alias holding 5, so
        /// the same text names different values depending on which enum it is parsed as.
        /// </summary>
        [Browsable(false), LocalizedDescription("Connectivity_OutBound_FsWorklistWriter", typeof(Resources))]
        FsConnect = FsWorlistWriter,

        [Browsable(false), LocalizedDescription("Connectivity_OutBound_HttpAction", typeof(Resources))]
        HttpSender = HttpAction,

        [Browsable(false), LocalizedDescription("Connectivity_OutBound_HttpAction", typeof(Resources))]
        HttpSetting = HttpAction,

        [Browsable(false), LocalizedDescription("Connectivity_OutBound_HttpAction", typeof(Resources))]
        Http = HttpAction,

        [Browsable(false), LocalizedDescription("Connectivity_OutBound_IbmMqPublisher", typeof(Resources))]
        IbmMqWriter = IbmMqPublisher,

        [Browsable(false), LocalizedDescription("Connectivity_OutBound_IbmMqPublisher", typeof(Resources))]
        IBMMQ = IbmMqPublisher,

        [Browsable(false), LocalizedDescription("Connectivity_OutBound_DicomReportPublisher", typeof(Resources))]
        DicomReporter = DicomReportPublisher,

        [Browsable(false), LocalizedDescription("Connectivity_OutBound_DicomReportPublisher", typeof(Resources))]
        DICOMPublisher = DicomReportPublisher,

        [Browsable(false), LocalizedDescription("Connectivity_OutBound_DicomReportPublisher", typeof(Resources))]
        DicomReport = DicomReportPublisher,

        [Browsable(false), LocalizedDescription("Connectivity_OutBound_MLLPClientPublisher", typeof(Resources))]
        MLLPSender = MLLPClientPublisher,

        [Browsable(false), LocalizedDescription("Connectivity_OutBound_MLLPClientPublisher", typeof(Resources))]
        MLLPConnectionPublisherSetting = MLLPClientPublisher,

        [Browsable(false), LocalizedDescription("Connectivity_OutBound_ESCloudExamPublisher", typeof(Resources))]
        ESCloud = ESCloudExamPublisher,

        /// <summary>
        /// HttpClient holds 8 (ESCloudExamPublisher), not HttpAction (4), which has its own Http,
        /// HttpSender and HttpSetting aliases.
        /// </summary>
        [Browsable(false), LocalizedDescription("Connectivity_OutBound_ESCloudExamPublisher", typeof(Resources))]
        HttpClient = ESCloudExamPublisher,

        [Browsable(false), Description("新IBMMQ消息发送")]
        IBMMQ_New = IbmMqNewPublisher,

        [Browsable(false), Description("新IBMMQ消息发送")]
        IbmMqPublisherNew = IbmMqNewPublisher,

        [Browsable(false), Description("新IBMMQ消息发送")]
        IBMMQ2 = IbmMqNewPublisher
    }
}
