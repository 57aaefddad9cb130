namespace Telvevan.Core.Presentation
{
    public enum NotificationType
    {
        Information = 0,
        Success = 1,
        Warning = 2,
        Error = 3,
        Exception = 4,

        // Other names callers use for an informative notification.
        Info = Information,
        Message = Information,
        Notice = Information,
    }
}
