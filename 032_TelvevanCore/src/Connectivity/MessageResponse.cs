namespace Telvevan.Core.Connectivity
{
    /// <summary>
    /// What a channel answers for a message: the rendered response, its content type, the
    /// message data and, for a failure, the error text.
    /// </summary>
    public class MessageResponse
    {
        public object Response { get; set; }

        public ContentTypes ContentType { get; set; }

        public MessageData Data { get; set; }

        public string Error { get; set; }

        /// <summary>
        /// A response without error text is a success (023 WorkListController, 024 HttpListenerController read it).
        /// </summary>
        public bool IsSuccess => string.IsNullOrEmpty(Error);

        public static MessageResponse Create(object response, MessageData data, ContentTypes contentType)
        {
            return new MessageResponse { Response = response, Data = data, ContentType = contentType };
        }

        public static MessageResponse CreateError(string error, object response, MessageData data, ContentTypes contentType)
        {
            return new MessageResponse { Error = error, Response = response, Data = data, ContentType = contentType };
        }
    }
}
