/*
 * XML element holding one version string; FibxVersions uses it as its item type.
 */
using System;
using System.Xml.Serialization;

namespace Telvevan.FibroViewLite.DS.Entities
{
    [XmlRoot("FibxVersion", Namespace = "http://www.telvevan.com/hr/definition", IsNullable = false)]
    public class FibxVersion
    {
        [XmlElement("Version")]
        public string Version { get; set; }
    }
}
