namespace Telvevan.Core.Presentation
{
    /// <summary>
    /// What hosts a view: the main window or a child window. It carries the payload handed to the
    /// view, shows notifications over it and closes it with a result.
    /// </summary>
    public interface IViewContainer
    {
        object Payload { get; set; }

        string Title { get; set; }

        IDispatcher Dispatcher { get; }

        void Close(bool? result = null);

        int ShowNotification(NotificationType type, string title, string content);
    }
}
