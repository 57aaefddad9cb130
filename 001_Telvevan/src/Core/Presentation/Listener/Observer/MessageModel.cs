namespace Telvevan.Core.Presentation.Listener.Observer
{
    /// <summary>
    /// A message passed through SubscriberManager: a status code, a text and a data part.
    /// </summary>
    public class MessageModel
    {
        public int Code { get; set; }

        public string Message { get; set; }

        public object Data { get; set; }
    }
}
