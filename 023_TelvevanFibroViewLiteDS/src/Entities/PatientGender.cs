/*
 * Patient gender for XML exchange; each XmlEnum attribute pins the serialized text, so renaming a
 * member leaves the XML unchanged.
 */
using System.Xml.Serialization;
using Telvevan.Core;

namespace Telvevan.FibroViewLite.DS.Entities
{
	[XmlType("patientGENDER", Namespace = "http://www.fibroview.example/hr/definition")]
	public enum PatientGender
	{
		[XmlEnum("UNKNOWN")]
		UNKNOWN,
		[XmlEnum("Female")]
		Female,
		[XmlEnum("Male")]
		Male
	}

}
