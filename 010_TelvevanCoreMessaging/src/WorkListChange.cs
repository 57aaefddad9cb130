/*
 * Describes one worklist change as a mutable pair of change type and UID.
 */
using System;
using Telvevan.Core;
using Telvevan.Core.Data;

namespace Telvevan.Core.Messaging
{
	public class WorklistChange
	{
		public WorklistChangedType Type { get; set; }
		public string UID { get; set; }

		/// <summary>
		/// E.g. Deleted with UID "A1" yields "WorklistChangedType:Deleted, UID:A1"; a null UID
		/// leaves the text after "UID:" empty.
		/// </summary>
		public override string ToString()
		{
			return "WorklistChangedType:" + Type.ToString() + ", UID:" + UID;
		}
		public enum WorklistChangedType
		{
			New,
			PatienArrived,
			AppointmentMade,
			AppointmentCancelled,
			Deleted,
			ExamDone,
			Reported,
			ReportRecalled
		}
	}
}
