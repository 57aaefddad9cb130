/*
 * Defines fixed integer codes; Unknown is zero, so an unassigned value of this type reads as
 * Unknown.
 */
namespace Telvevan.FibroViewLite.Client
{
    public enum CommandType
    {
        Unknown = 0,
        PublishExamReport = 1,
        WorklistPatientArrived = 2,
        WorklistCanceled = 3,
        WorklistAppointmentMade = 4,
        ReportRecalled = 5,
        ExamArrived = 6,
        PatientAssigned = 7,
        WorklistExamDone = 8,
        /// <summary>
        /// Values 9 through 98 are unassigned.
        /// </summary>
        Other = 99,
    }
}
