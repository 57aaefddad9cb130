using System.Threading;

namespace Telvevan.Core.Presentation
{
    /// <summary>
    /// One notification shown over a view container; ID is unique in the process, so a container
    /// can remove it later by id.
    /// </summary>
    public class Notification
    {
        private static int _lastId;

        public Notification(IViewContainer container, NotificationType type, string title, string content)
        {
            ID = Interlocked.Increment(ref _lastId);
            Container = container;
            Type = type;
            Title = title;
            Content = content;
        }

        public int ID { get; }

        public IViewContainer Container { get; }

        public NotificationType Type { get; }

        public string Title { get; }

        public string Content { get; }
    }
}
