/*
 * Declares processing raw text into a MessageResponse, with a flag telling whether the processor
 * is active.
 */
using System.Threading.Tasks;

namespace Telvevan.Core.Connectivity
{
    public interface IMessageProcessor
    {
        Task<MessageResponse> Process(string raw);

        bool IsActive { get; }
    }
}
