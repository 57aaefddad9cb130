/*
 * Declares processing of a raw message tagged with a message type, returning a MessageResponse.
 */
using System.Threading.Tasks;

namespace Telvevan.Core.Connectivity
{
    public interface IChannelMessageProcessor
    {
        Task<MessageResponse> Process(string messageType, string rawMessage);
    }
}
