using Telvevan.FSConnect.Localization;
using System.ComponentModel;

namespace Telvevan.Core.Connectivity
{
    /// <summary>
    /// Member names may be matched by name, so keep them, including FsWorlistWriter, as they are.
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
        /// Uses a fixed Description instead of a LocalizedDescription resource key, unlike the
        /// members above.
        /// </summary>
        [Description("新IBMMQ消息发送")]
        IbmMqNewPublisher = 9
    }
}
