// Stand-in for the Serialize.Linq package (not served): a serializer of nodes to text and back.
namespace Serialize.Linq.Interfaces
{
    public interface ITextSerializer
    {
        string Serialize<T>(T obj);

        T Deserialize<T>(string text);
    }
}
