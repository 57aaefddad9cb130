/*
 * Lists the inbound methods a listener reports through its Type property, with primary members
 * numbered 0 to 12. Members 0 to 11 have a description and ClientSideUI has none. Every other name
 * is an alias assigned from a primary member, so it reuses that member's number and description.
 * Parsing an alias name therefore gives the same value as its primary, and Browsable(false) keeps
 * the aliases out of any list that honours that attribute.
 */
using Telvevan.FSConnect.Localization;
using System.ComponentModel;

namespace Telvevan.Core.Connectivity
{
    /// <summary>
    /// The number is the identity. Each alias compares equal to its primary, and ToString on a
    /// value that has aliases may return any of its names. A name written out and parsed back still
    /// maps to the same number, but its spelling may differ from the primary's.
    /// </summary>
    public enum InBoundMethod
    {
        /// <summary>
        /// Zero is also default(InBoundMethod), so an unset field reads as NoOperation, or as its
        /// alias None.
        /// </summary>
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
        /// Unlike the members above, this one carries a plain Description with literal text instead
        /// of a resource key, and its two aliases at the end repeat that same attribute.
        /// </summary>
        [Description("IbmMQNew监听")]
        IbmMQNewListListener = 11,

        /// <summary>
        /// Channels started from the client's task wizard, not by a listener of their own.
        /// </summary>
        [Browsable(false)]
        ClientSideUI = 12,

        // Names the listeners, the channel factory and the editors use for the members above.
        // They are hidden from the method lists and carry the same description.
        [Browsable(false), LocalizedDescription("Connectivity_InBound_NoOperation", typeof(Resources))]
        None = NoOperation,

        /// <summary>
        /// Four names map to DatabasePolling. Enum.Parse of "Dbdump" or "Polling", for example,
        /// returns 1, the same value as DatabasePolling.
        /// </summary>
        [Browsable(false), LocalizedDescription("Connectivity_InBound_DbPolling", typeof(Resources))]
        DbPolling = DatabasePolling,

        [Browsable(false), LocalizedDescription("Connectivity_InBound_DbPolling", typeof(Resources))]
        Database = DatabasePolling,

        [Browsable(false), LocalizedDescription("Connectivity_InBound_DbPolling", typeof(Resources))]
        Dbdump = DatabasePolling,

        [Browsable(false), LocalizedDescription("Connectivity_InBound_DbPolling", typeof(Resources))]
        Polling = DatabasePolling,

        [Browsable(false), LocalizedDescription("Connectivity_InBound_HttpPolling", typeof(Resources))]
        HttpPool = HttpPolling,

        [Browsable(false), LocalizedDescription("Connectivity_InBound_HttpPolling", typeof(Resources))]
        HttpSetting = HttpPolling,

        /// <summary>
        /// HL7File, HL7fileSubscriber and FilePickup all resolve to ShareFolderPickup (3), not to
        /// FileSystem (10), which has its own File, FolderPickup and FileSystemListener aliases
        /// further down.
        /// </summary>
        [Browsable(false), LocalizedDescription("Connectivity_InBound_ShareFolderPickup", typeof(Resources))]
        HL7File = ShareFolderPickup,

        [Browsable(false), LocalizedDescription("Connectivity_InBound_ShareFolderPickup", typeof(Resources))]
        HL7fileSubscriber = ShareFolderPickup,

        [Browsable(false), LocalizedDescription("Connectivity_InBound_ShareFolderPickup", typeof(Resources))]
        FilePickup = ShareFolderPickup,

        [Browsable(false), LocalizedDescription("Connectivity_InBound_IbmMqSubscriber", typeof(Resources))]
        IbmMq = IbmMqSubscriber,

        [Browsable(false), LocalizedDescription("Connectivity_InBound_IbmMqSubscriber", typeof(Resources))]
        IbmMqSubscribler = IbmMqSubscriber,

        [Browsable(false), LocalizedDescription("Connectivity_InBound_FsConnectCommandListener", typeof(Resources))]
        FsConnect = FsConnectCommand,

        /// <summary>
        /// This alias holds 5, the FsConnectCommand value, while ESCloud is the separate value 9.
        /// </summary>
        [Browsable(false), LocalizedDescription("Connectivity_InBound_FsConnectCommandListener", typeof(Resources))]
        ESCloudCommandListerSetting = FsConnectCommand,

        [Browsable(false), LocalizedDescription("Connectivity_InBound_DicomWorkListListener", typeof(Resources))]
        Dicom = DicomWorkListListener,

        [Browsable(false), LocalizedDescription("Connectivity_InBound_DicomWorkListListener", typeof(Resources))]
        DicomWorkList = DicomWorkListListener,

        [Browsable(false), LocalizedDescription("Connectivity_InBound_DicomWorkListListener", typeof(Resources))]
        DICOMSubscriber = DicomWorkListListener,

        /// <summary>
        /// INBOUND, HttpListener and WebApiSubscriber all hold 7, while HttpPool and HttpSetting
        /// above hold 2, so the two HTTP groups stay distinct values.
        /// </summary>
        [Browsable(false), LocalizedDescription("Connectivity_InBound_Http", typeof(Resources))]
        INBOUND = Http,

        [Browsable(false), LocalizedDescription("Connectivity_InBound_Http", typeof(Resources))]
        HttpListener = Http,

        [Browsable(false), LocalizedDescription("Connectivity_InBound_Http", typeof(Resources))]
        WebApiSubscriber = Http,

        [Browsable(false), LocalizedDescription("Connectivity_InBound_MLLPClientListener", typeof(Resources))]
        MLLP = MLLPListener,

        [Browsable(false), LocalizedDescription("Connectivity_InBound_MLLPClientListener", typeof(Resources))]
        MLLPConnectionListenerSetting = MLLPListener,

        [Browsable(false), LocalizedDescription("Connectivity_InBound_ESCloudListener", typeof(Resources))]
        ESCloudErichWorklistSubscriber = ESCloud,

        [Browsable(false), LocalizedDescription("Connectivity_InBound_FileSystemPickup", typeof(Resources))]
        FileSystemListener = FileSystem,

        [Browsable(false), LocalizedDescription("Connectivity_InBound_FileSystemPickup", typeof(Resources))]
        File = FileSystem,

        [Browsable(false), LocalizedDescription("Connectivity_InBound_FileSystemPickup", typeof(Resources))]
        FolderPickup = FileSystem,

        /// <summary>
        /// ESCloudAccessSubscriber resolves to FileSystem (10), not to ESCloud (9).
        /// </summary>
        [Browsable(false), LocalizedDescription("Connectivity_InBound_FileSystemPickup", typeof(Resources))]
        ESCloudAccessSubscriber = FileSystem,

        [Browsable(false), Description("IbmMQNew监听")]
        IBMMQ_New = IbmMQNewListListener,

        [Browsable(false), Description("IbmMQNew监听")]
        IbmMqSubscriberNew = IbmMQNewListListener
    }


}
