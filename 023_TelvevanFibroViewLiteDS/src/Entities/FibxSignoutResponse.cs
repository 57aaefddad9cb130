/*
 * XML body of a sign-out reply; it holds only a success flag, written as an IsSignOutSuccess
 * element.
 */
using System.Xml.Serialization;

namespace Telvevan.FibroViewLite.DS.Entities
{
    [XmlRoot("FibxSignoutResponse", Namespace = "http://www.telvevan.com/hr/definition")]
    public class FibxSignoutResponse
    {

        public bool IsSignOutSuccess { get; set; }
    }
}
