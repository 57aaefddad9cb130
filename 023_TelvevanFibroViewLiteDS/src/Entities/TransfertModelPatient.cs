/*
 * XML patient record with identifiers, names, code, origin, birth date, gender, civility and
 * doctor. For Origin, Born, Gender and Civility, XmlSerializer uses the matching bool Specified
 * property: the element is written only when the flag is true, and reading the element sets the
 * flag to true. XmlIgnore keeps the flags themselves out of the XML.
 */
using System;
using System.Xml.Serialization;

namespace Telvevan.FibroViewLite.DS.Entities
{
    /// <summary>
    /// 患者信息
    /// </summary>
    [XmlRootAttribute("Patient", Namespace = "http://www.telvevan.com/hr/definition", IsNullable = false)]
    public class TransfertModelPatient
    {
        public string DicomAeTitle { get; set; }

        public string DicomPatientUid { get; set; }

        /// <summary>
        /// ToPatient prefers DsPatientUid, then DicomPatientUid, then Uid.
        /// </summary>
        public string DsPatientUid { get; set; }

        public string Uid { get; set; }

        public string UidMerge { get; set; }

        /// <summary>
        /// 来源
        /// </summary>
        public DataOrigin? Origin { get; set; }

        [XmlIgnore()]
        public bool OriginSpecified { get; set; }

        public string Name { get; set; }

        public string LastName { get; set; }

        public string Code { get; set; }

        public DateTime? Born { get; set; }

        [XmlIgnore()]
        public bool BornSpecified { get; set; }

        public PatientGender? Gender { get; set; }

        [XmlIgnore()]
        public bool GenderSpecified { get; set; }

        public PatientCivility? Civility { get; set; }

        [XmlIgnore()]
        public bool CivilitySpecified { get; set; }

        public TransfertFibxDoctor Doctor { get; set; }


    }
}
