/*
 * Lists the sources a record can come from; with no XmlEnum attributes, XmlSerializer writes each
 * member's own name, such as HL7.
 */
using System.Xml.Serialization;
using Telvevan.Core;

namespace Telvevan.FibroViewLite.DS.Entities
{
	[XmlType("dataORIGIN", Namespace = "http://www.fibroview.example/hr/definition")]
	public enum DataOrigin
	{
		ADMIN,
		UI,
		FIBX,
		HL7,
		FTP,
		EXPORT_REFERENTIEL,
		EXTERNAL,
		GENERATED
	}
}
