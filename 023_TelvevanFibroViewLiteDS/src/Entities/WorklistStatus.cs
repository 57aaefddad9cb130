/*
 * Worklist entry states exchanged as XML type worklistSTATUS; SCHEDULED is the zero value, so a
 * default status reads as scheduled.
 */
using System.Xml.Serialization;
using Telvevan.Core;
using Telvevan.Core.Modularity;
using LinqToDB.Common;

namespace Telvevan.FibroViewLite.DS.Entities
{
    [XmlType("worklistSTATUS", Namespace= "http://www.fibroview.example/hr/definition")]
    public enum WorklistStatus
	{
		SCHEDULED,
		DONE,
		CANCELED,
		REPORTED
	}
}
