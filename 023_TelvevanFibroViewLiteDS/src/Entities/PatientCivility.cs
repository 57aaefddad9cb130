/*
 * Patient titles for XML exchange; members serialize under their own names, and UNKNOWN is the
 * zero default.
 */
using System.Xml.Serialization;

namespace Telvevan.FibroViewLite.DS.Entities
{
    [XmlType("patientCIVILITY", Namespace = "http://www.fibroview.example/hr/definition")]
    public enum PatientCivility
    {
        UNKNOWN,
        Mr,
        Mrs,
        Miss
    }

}
