/*
 * Finds a child element by local name within one fixed XML namespace, returning null when absent.
 */
using System.Xml.Linq;

namespace Telvevan.FibroViewLite.DS.Services
{
    public static class XContainerTelvevanExtend
    {
        public static XElement Element2(this XContainer container, string simpleName)
        {
            return container.Element(XName.Get(simpleName, "http://www.telvevan.com/hr/definition"));
        }
    }
}
