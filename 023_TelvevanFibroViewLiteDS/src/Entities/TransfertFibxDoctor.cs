/*
 * Doctor element nested in TransfertModelPatient; PatientExtensions.ToPatient copies only Name
 * from it.
 */
using System.Xml.Serialization;

namespace Telvevan.FibroViewLite.DS.Entities
{
    /// <summary>
    /// 医生信息
    /// </summary>
    [XmlRoot("Doctor", Namespace = "http://www.telvevan.com/hr/definition", IsNullable = false)]
    public class TransfertFibxDoctor
    {
        public string Uid { get; set; }

        public string Name { get; set; }
    }

}
