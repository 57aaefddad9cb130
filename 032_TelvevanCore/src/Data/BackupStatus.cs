namespace Telvevan.Core.Data
{
    /// <summary>
    /// 	临时- 0。
    ///闲置 - 1。
    ///进行中 - 2。
    ///停止 - 3。
    ///错误-4。
    /// </summary>
    public enum BackupStatus
    {
        /// <summary>
        /// Zero is New, so a status that is never set reads as New.
        /// </summary>
        New = 0,
        Idle = 1,
        InProgress = 2,
        Stopped = 3,
        Error = 4,

        // Names the backup manager uses for the members above.
        Running = Idle,
        Backuping = InProgress
    }
}
