namespace Telvevan.Core.Connectivity
{
    /// <summary>
    /// Zero is Queued, so a message whose type is never set is queued.
    /// </summary>
    public enum MessageProcessType
    {
        Queued = 0,
        ExecuteImmediately = 1,

        // Names callers use for the members above.
        Queue = Queued,
        Immediate = ExecuteImmediately,
        Direct = ExecuteImmediately
    }

}
