/*
 * Contract for turning a dictionary of values into a raw string plus headers, and parsing raw
 * strings back into dictionaries.
 */
namespace Telvevan.FsConnect.OpenAPI.Connectivity
{
    using System.Collections.Generic;
    

    public interface IMessageHandler
    {
        string Id { get; }

        string DisplayName { get; }

        string Build(IDictionary<string, object> dic);

        IDictionary<string, string> BuildHeaders(IDictionary<string, object> dic);

        IDictionary<string, object> Parse(string raw);
    }
}
