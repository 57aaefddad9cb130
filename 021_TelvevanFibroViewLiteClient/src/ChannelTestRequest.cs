/*
 * Request body for a channel test run, holding the raw message, the target channel and the content
 * type; ToString prints all three on one line.
 */
using Telvevan.Core.Connectivity;

namespace Telvevan.FibroViewLite.Client
{
    public class ChannelTestRequest
    {
        public string RawMessage { get; set; }
        public int ChannelId { get; set; }
        public ContentTypes ContentType { get; set; }

        public override string ToString()
        {
            return $"RawMessage: {RawMessage}, ChannelId: {ChannelId}, ContentType: {ContentType} ";
        }
    }
}
