/*
 * Maps both fibx extensions to generic binary content on top of the default table.
 */
using Microsoft.Owin.StaticFiles.ContentTypes;

namespace Telvevan.FibroViewLite.WindowsService
{
    class FibxContentTypeProvider : FileExtensionContentTypeProvider
    {
        public FibxContentTypeProvider()
        {
            Mappings.Add(".fibx", "application/octet-stream");
            Mappings.Add(".fibx2", "application/octet-stream");
        }
    }
}
