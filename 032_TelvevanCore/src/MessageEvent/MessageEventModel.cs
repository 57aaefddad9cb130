/*
 * Plain message payload: a numeric code, a text message and data held as a string.
 */
namespace Telvevan.Core.MessageEvent
{
    public class MessageEventModel
    {
        public int Code { get; set; }

        public string Message { get; set; }

        public string Data { get; set; }
    }
}
