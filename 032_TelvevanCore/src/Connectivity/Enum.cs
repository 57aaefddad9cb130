namespace Telvevan.Core.Connectivity
{
    /// <summary>
    /// The numbers are fixed values, so keep them when adding members.
    /// </summary>
    public enum HttpVerbs
    {
        GET = 0,
        PUT = 1,
        POST = 2,
        DELETE = 3,
        HEAD = 4,
        OPTIONS = 5,
        TRACE = 6
    }
    public enum HttpAuthTypes
    {
        NoAuth = 0,
        BasicAuth = 1,
        BearerToken = 2,
        Basic = BasicAuth,
        Bearer = BearerToken

    }
    //
    // 摘要:
    //     Specifies the type of content
    public enum ContentTypes
    {
        Unknown = 0,
        FormData = 1,
        XWwwFormUrlencoded = 2,
        PlainText = 3,
        Json = 4,
        Xml = 5,
        HL7v2 = 6,
        HL7v3 = 7,
        Csv = 8,

        Excel = 9,

        Auto = 11,

        Binary = 12,

        DICOM = 13,

        MqApi = 15,

        KeyValue = 16,

        Message = 17,

        // Names callers use for the members above.
        UnSupport = Unknown,
        DbPolling = Json,
        // Excel rows arrive as a JSON array (FileSystemListener), which the channel reads as one.
        JsonArray = Excel,
        Normal = Unknown,
        json = Json,
        JSON = Json,
        APPLICATION_JSON = Json,
        XML = Xml,
        TEXT_XML = Xml,
        Text = PlainText,
        TextPlain = PlainText,
        TEXT_PLAIN = PlainText,
        FormUrlEncoded = XWwwFormUrlencoded,
        URL_ENCODED = XWwwFormUrlencoded,
        FORM_URLENCODED = XWwwFormUrlencoded,
        HL7V2 = HL7v2,
        MSH = HL7v2,
    }
    //
    // 摘要:
    //     Specifies the type of form data
    public enum FormDataType
    {
        Text = 0,
        File = 1
    }
    /// <summary>
    /// Sent with NotifyChanged to say what changed on a channel.
    /// </summary>
    public enum ChannelChangeAction
    {
        None,
        Added,
        Deleted,
        StatusUpdated,
        InBoundUpdated,
        OutBoundUpdated,

        // Names callers use for the members above.
        ChannelAdded = Added,
        Create = Added,
        ChannelDeleted = Deleted,
        Delete = Deleted,
        ChannelStatusUpdated = StatusUpdated,
        UpdateStatus = StatusUpdated,
        ChannelInBoundUpdated = InBoundUpdated,
        InBoundChanged = InBoundUpdated,
        ChannelOutBoundUpdated = OutBoundUpdated,
        OutBoundChanged = OutBoundUpdated
    }

    /// <summary>
    /// The lifecycle states of a channel, held in IChannel.Status.
    /// </summary>
    public enum ChannelStatus
    {
        Defined,
        Ready,
        Activated,
        Deactivated,
        Deleted,
        Error,

        Cloned,

        // Names callers use for the members above.
        New = Defined,
        Idle = Defined,
        ReadyToDeploy = Defined,
        Scheduled = Ready,
        Running = Activated,
        Stop = Deactivated,
        NotOperating = Deactivated,
        Failure = Error
    }
}
