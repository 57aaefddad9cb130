using System;
using Telvevan.Core.Data.PPEModel;
using Telvevan.Core.Models;
using Newtonsoft.Json;

namespace Telvevan.Core.Data {
    /// <summary>
    /// Base class that adds SessionID to the patient and exam notifications; WorklistChange and
    /// PPEChanged do not inherit it.
    /// </summary>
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

        public override string ToString() {
            return "WorklistChangedType:" + this.Type.ToString() + ", UID:" + this.UID + ",InstitutionId:" + this.InstitutionId;
        }

        /// <summary>
        /// Members are numbered from zero in this order, so inserting or reordering them changes
        /// any value already sent as a number.
        /// </summary>
        public enum WorklistChangedType {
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
            Update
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
        /// These members are numbered by position too; adding new ones at the end keeps existing
        /// numeric values valid.
        /// </summary>
        public enum DeviceTypeEnum {
            PRO,
            HANDY,
            Q,
            OTHER,
            BOX
        }

        public enum ExamChangeType {
            New,
            Updated,
            AssignPatient,
            Deleted,
            ReportPublished,
            CanPublshReport,
            ScoreReportPublish,//评分报告发布
            ScoreReportRecall
        }
    }

    /// <summary>
    /// ppe通知
    /// </summary>
    public class PPEChanged {
        public PPEChangedType Type { get; set; }

        /// <summary>
        /// This holds the interface type, so any implementation can be assigned, including the one
        /// ToRealtimePPEKeyPayload builds.
        /// </summary>
        public IRealtimePPEKey RealtimePPEKeyPayload { get; set; }

        public enum PPEChangedType {
            Add,
            Remove,
            Update
        }
    }
}
