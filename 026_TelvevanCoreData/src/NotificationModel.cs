/*
 * Describes the change notifications for worklist items, patients, exams and PPE keys. Each class
 * pairs a change kind from its nested enum with identifiers and an optional payload object.
 * Patient and exam changes inherit SessionID from ClientAuthorization, so they carry a session
 * alongside the change. The nested enums define alias names that share one value, so different
 * spellings of a change compare equal.
 */
using System;
using Telvevan.Core.Data.PPEModel;
using Newtonsoft.Json;

namespace Telvevan.Core.Data {
    public class ClientAuthorization {
        public string SessionID { get; set; }
    }

    /// <summary>
    /// 工作列表项通知
    /// </summary>
    public class WorklistChange {

        public WorklistChangedType Type { get; set; }
        public string UID { get; set; }

        public string ExamUID { get; set; }

        public string InstitutionId { get; set; }

        /// <summary>
        /// ExamUID is left out of this text, and each null piece prints as empty.
        /// </summary>
        public override string ToString() {
            return "WorklistChangedType:" + this.Type.ToString() + ", UID:" + this.UID + ",InstitutionId:" + this.InstitutionId;
        }

        /// <summary>
        /// Each alias takes the value of the member it names: New through ReportRecalled are 0 to
        /// 7, and ExamStarted and Suspended continue explicitly at 8 and 9. Enum.ToString on an
        /// aliased value can return any of its names, so the ToString above may not show the
        /// primary name.
        /// </summary>
        public enum WorklistChangedType {
            New,
            PatienArrived,
            AppointmentMade,
            AppointmentCancelled,
            Deleted,
            ExamDone,
            Reported,
            ReportRecalled,

            Create = New,
            Created = New,
            Arrived = PatienArrived,
            PatientArrival = PatienArrived,
            Renew = AppointmentMade,
            Updated = AppointmentMade,
            Cancel = AppointmentCancelled,
            Cancelled = AppointmentCancelled,
            Delete = Deleted,
            CheckFinished = ExamDone,
            ExamFinished = ExamDone,
            ReportReleased = Reported,
            Finished = Reported,
            WorkListReportCompleted = Reported,
            Restated = ReportRecalled,
            WorkListReportCompletedToAnalyzeCompleted = ReportRecalled,
            ExamStarted = 8,
            Suspended = 9
        }
    }

    /// <summary>
    /// 患者通知
    /// </summary>
    public class PatientChange : ClientAuthorization {

        public PatientChangedType ChangedType { get; set; }

        public Patient Patient { get; set; }

        public string PatientID { get; set; }

        public string InstitutionId { get; set; }

        public enum PatientChangedType {
            New,
            Update,
            Edited = Update
        }
    }

    /// <summary>
    /// 检查通知
    /// </summary>
    public class ExamChange : ClientAuthorization {
        public ExamChangeType Type { get; set; }
        public Exam Exam { get; set; }
        public string ExamUID { get; set; }
        public string ReportUrl { get; set; }
        public int? PatientId { get; set; }
        public DeviceTypeEnum DeviceType { get; set; }

        public string WorklistUid { get; set; }

        public string InstitutionId { get; set; }

        /// <summary>
        /// BOX is 4 and its three aliases share that value, so parsing Box, VelmeTecBox or Bands
        /// yields the same device type.
        /// </summary>
        public enum DeviceTypeEnum {
            PRO,
            HANDY,
            Q,
            OTHER,
            BOX,
            Box = BOX,
            VelmeTecBox = BOX,
            Bands = BOX
        }

        /// <summary>
        /// The primary members run from 0 to 7, and ExamAnalyzed and Report alias CanPublshReport
        /// at 5. The explicit members start at 9, so no member has the value 8, and a new member
        /// given a value from 9 to 15 would become an alias.
        /// </summary>
        public enum ExamChangeType {
            New,
            Updated,
            AssignPatient,
            Deleted,
            ReportPublished,
            CanPublshReport,
            ScoreReportPublish,//评分报告发布
            ScoreReportRecall,

            Create = New,
            Created = New,
            NewExam = New,
            Insert = New,
            Update = Updated,
            UpdateExam = Updated,
            Modify = Updated,
            Assign = AssignPatient,
            ExamAssigned = AssignPatient,
            Delete = Deleted,
            ReportPublish = ReportPublished,
            ReportCreated = ReportPublished,
            Report = CanPublshReport,
            ScoreReportCreated = ScoreReportPublish,
            ExamAnalyzed = CanPublshReport,
            IntegrateExamFiles = 9,
            Sent = 10,
            Validated = 11,
            EMailResultSent = 12,
            IndicationUpdated = 13,
            CommentUpdated = 14,
            // The exam monitor's notice that a .fibx arrived (008 NotificationService); the exam it
            // holds is announced as New once it is created, so the two are not one change.
            NewArrival = 15
        }
    }

    /// <summary>
    /// ppe通知
    /// </summary>
    public class PPEChanged {
        public PPEChangedType Type { get; set; }

        public IRealtimePPEKey RealtimePPEKeyPayload { get; set; }

        /// <summary>
        /// With no explicit values, Add, Remove and Update are 0, 1 and 2, so a PPEChanged whose
        /// Type was never set reports Add.
        /// </summary>
        public enum PPEChangedType {
            Add,
            Remove,
            Update
        }
    }
}
