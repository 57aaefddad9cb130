using Telvevan.FSConnect.Localization;
using System.ComponentModel;

namespace Telvevan.Core.Connectivity
{
    /// <summary>
    /// The numeric values may be stored or serialized, so keep existing numbers when adding
    /// members.
    /// </summary>
    public enum InBoundMethod
    {
        [LocalizedDescription("Connectivity_InBound_NoOperation", typeof(Resources))]
        NoOperation = 0,

        [LocalizedDescription("Connectivity_InBound_DbPolling", typeof(Resources))]
        DatabasePolling = 1,

        [LocalizedDescription("Connectivity_InBound_HttpPolling", typeof(Resources))]
        HttpPolling = 2,

        [LocalizedDescription("Connectivity_InBound_ShareFolderPickup", typeof(Resources))]
        ShareFolderPickup = 3,

        [LocalizedDescription("Connectivity_InBound_IbmMqSubscriber", typeof(Resources))]
        IbmMqSubscriber = 4,

        [LocalizedDescription("Connectivity_InBound_FsConnectCommandListener", typeof(Resources))]
        FsConnectCommand = 5,

        [LocalizedDescription("Connectivity_InBound_DicomWorkListListener", typeof(Resources))]
        DicomWorkListListener = 6,

        [LocalizedDescription("Connectivity_InBound_Http", typeof(Resources))]
        Http = 7,

        [LocalizedDescription("Connectivity_InBound_MLLPClientListener", typeof(Resources))]
        MLLPListener = 8,

        [LocalizedDescription("Connectivity_InBound_ESCloudListener", typeof(Resources))]
        ESCloud = 9,

        [LocalizedDescription("Connectivity_InBound_FileSystemPickup", typeof(Resources))]
        FileSystem = 10,

        /// <summary>
        /// Unlike the other members, this one uses a fixed Description rather than a
        /// LocalizedDescription resource key, so its text is not localized.
        /// </summary>
        [Description("IbmMQNew监听")]
        IbmMQNewListListener = 11
    }


}
