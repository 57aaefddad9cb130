/*
 * Adds these extensions to the default extension-to-content-type table that a static-file
 * middleware given this provider looks up.
 */
using Microsoft.Owin.StaticFiles.ContentTypes;

namespace Telvevan.FibroViewLite.WindowsService
{
    internal class ExtendedContentTypeProvider : FileExtensionContentTypeProvider
    {
        public ExtendedContentTypeProvider()
        {
            // Dictionary Add throws on a key already present, so each extension must be absent
            // from the base table.
            Mappings.Add(".exe", "application/octet-stream");
            Mappings.Add(".pak", "application/octet-stream");
            Mappings.Add(".dll", "application/octet-stream");
            Mappings.Add(".bat", "application/bat");
            Mappings.Add(".dat", "application/octet-stream");
            Mappings.Add(".lua", "application/text");
            Mappings.Add(".json", "application/json");
            Mappings.Add(".config", "text/plain");
            Mappings.Add(".trdp", "application/octet-stream");
        }
    }
}
