/*
 * XML list of versions. Versions is written as a Versions element with one FibxVersion child per
 * entry.
 */
using System.Xml.Serialization;

namespace Telvevan.FibroViewLite.DS.Entities
{
    [XmlRoot("FibxVersions", Namespace = "http://www.telvevan.com/hr/definition", IsNullable = false)]
    public class FibxVersions
    {
        [XmlArrayItem("FibxVersion", IsNullable = false)]
        public FibxVersion[] Versions { get; set; }
    }
}
