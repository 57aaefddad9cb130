/*
 * Carries one setting for an HTTP listener, its content type.
 */
using Telvevan.Core.Connectivity;

namespace Telvevan.FibroViewLite.Connectivity.Model
{
    public class HttpListenerSetting
    {
        public ContentTypes ContentType { get; set; }
    }
}
