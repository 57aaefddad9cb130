/*
 * Gives configurable objects, inbound listeners among them, a settable IsDirty flag.
 */
namespace Telvevan.Core.Interface
{
    public interface IConfigPreparable
    {
        bool IsDirty { get; set; }
    }
}
