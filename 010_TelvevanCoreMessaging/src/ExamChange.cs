/*
 * Describes one exam change as a mutable data object whose Type names the kind of change;
 * PatientId may be null.
 */
using System;
using Telvevan.Core.Data;

namespace Telvevan.Core.Messaging
{
	public class ExamChange
	{
		public ExamChangeType Type { get; set; }
		public Exam Exam { get; set; }
		public string ExamUID { get; set; }
		public string ReportUrl { get; set; }
		public int? PatientId { get; set; }

		public enum ExamChangeType
		{
			New,
			Updated,			
			AssignPatient,
			Deleted,
			ReportPublished
		}
	}
}
