/*
 * Maps a worklist order in the fsconnect_worklist table. The order ties a patient, a target
 * device, an institution and an exam to arrival, start and end times and a status, along with
 * hospital, DICOM and clinical project identifiers. Browsable(false) hides internal fields from
 * property listings, and Description gives the shown fields their captions. Patient and
 * Institution are filled by left joins and never written, and ToString builds a one-line bracketed
 * summary.
 */
using Dapper.Contrib.Extensions;
using Telvevan.Core;
using MicroOrm.Dapper.Repositories.Attributes.Joins;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;

namespace Telvevan.Core.Data
{
    [System.ComponentModel.DataAnnotations.Schema.Table("fsconnect_worklist")]
    public class Worklist
    {

        /// <summary>
        /// ExplicitKey means the caller supplies Uid on insert; no identity is generated for it.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key]
        [ExplicitKey]
        [Browsable(false)]
        public string Uid { get; set; }

        /// <summary>
        /// Nullable, so a row can leave the active state unset; a null value is neither true nor
        /// false.
        /// </summary>
        [Browsable(false)]
        public bool? Active { get; set; }

        [Browsable(false)]
        public string Origin { get; set; }

        [Browsable(false)]
        public string EsCloudWorklistId { get; set; }

        [Browsable(false)]
        public string MessageId { get; set; }

        [Browsable(false)]
        public string EmrMessageId { get; set; }

        /// <summary>
        /// 医师意见
        /// </summary>
        [Description("医师意见")]
        public string Comment { get; set; }

        [Browsable(false)]
        public bool? IsArrived { get; set; }

        /// <summary>
        /// Nullable; when it is null, ToString prints an empty slot for it.
        /// </summary>
        [Browsable(false)]
        public WorklistStatus? Status { get; set; }

        /// <summary>
        /// 到诊时间
        /// </summary>
        [Description("到诊世间")]
        public DateTime? TimeArrival { get; set; }

        /// <summary>
        /// 开始时间
        /// </summary>
        [Description("开始时间")]
        public DateTime? TimeBegin { get; set; }

        /// <summary>
        /// 结束时间
        /// </summary>
        [Description("结束时间")]
        public DateTime? TimeEnd { get; set; }

        /// <summary>
        /// The join key for Patient below, so changing it without reloading leaves Patient stale.
        /// </summary>
        [Browsable(false)]
        public int? PatientId { get; set; }

        [Description("申请医生")]
        public string SendingApplication { get; set; }

        [Description("检查设备")]
        public string TargetDevice { get; set; }

        /// <summary>
        /// A nullable soft-delete flag, which means a query on this column has to decide how to
        /// treat null.
        /// </summary>
        [Browsable(false)]
        public bool? IsDeleted { get; set; }

        /// <summary>
        /// Links the order to its exam by UID; it can be null before an exam exists.
        /// </summary>
        [Browsable(false)]
        public string ExamUid { get; set; }

        [Browsable(false)]
        public DateTime? Ts { get; set; }

        /// <summary>
        ///  住院号
        /// </summary>
        [Description("住院号")]
        public string InPatientNo { get; set; }

        /// <summary>
        /// 门诊号
        /// </summary>
        [Description("门诊号")]
        public string OutPatientNo { get; set; }

        /// <summary>
        /// 检查单号
        /// </summary>
        [Description("检查单号")]
        public string CheckupPatientNo { get; set; }

        /// <summary>
        /// 床位号
        /// </summary>
        [Description("床号")]
        public string BedNo { get; set; }

        /// <summary>
        /// 患者类型（门诊，住院，急诊）
        /// </summary>
        [Description("患者类型")]
        public int? PatientType { get; set; }

        /// <summary>
        /// 申请科室
        /// </summary>
        [Description("申请科室编码")]
        public string ApplyDeptCode { get; set; }

        /// <summary>
        /// 申请科室
        /// </summary>
        [Description("申请科室名称")]
        public string ApplyDeptName { get; set; }

        /// <summary>
        /// 申请医生代码
        /// </summary>
        [Description("申请医生编码")]
        public string ApplyDocNo { get; set; }

        /// <summary>
        /// 申请医生
        /// </summary>
        [Description("申请医生姓名")]
        public string ApplyDocName { get; set; }

        /// <summary>
        /// 操作科室代码
        /// </summary>
        [Description("操作科室代码")]
        public string OpDeptCode { get; set; }

        /// <summary>
        /// 操作科室名称
        /// </summary>
        [Description("操作科室名称")]
        public string OpDeptName { get; set; }

        /// <summary>
        /// 操作者代码
        /// </summary>
        [Description("操作者代码")]
        public string OperatorNo { get; set; }

        /// <summary>
        /// 操作者姓名
        /// </summary>
        [Description("操作者姓名")]
        public string OperatorName { get; set; }

        /// <summary>
        /// 检查类型代码
        /// </summary>
        [Description("检查类型代码")]
        public string ExamTypeCode { get; set; }

        /// <summary>
        /// 检查类型名称
        /// </summary>
        [Description("检查类型名称")]
        public string ExamTypeName { get; set; }

        /// <summary>
        /// 预留字段
        /// </summary>
        public string DataField1 { get; set; }

        /// <summary>
        /// 预留字段
        /// </summary>
        public string DataField2 { get; set; }

        /// <summary>
        /// 长纯文本字段
        /// </summary>
        public string LongDataField { get; set; }

        /// <summary>
        /// 适应症
        /// </summary>
        [Description("适应症")]
        public string Indication { get; set; }

        /// <summary>
        /// Joined from patientId to Id in fsconnect_patient. It is null when no patient matches,
        /// and ToString allows for that.
        /// </summary>
        [LeftJoin("fsconnect_patient", "patientId", "Id")]
        [NotMapped]
        [Computed]
        [Browsable(false)]
        public Patient Patient { get; set; }

        /// <summary>
        /// Hidden from listings; these identifiers are stored as plain strings with no format check
        /// here.
        /// </summary>
        [Browsable(false)]
        public string DICOMAccessionNumber { get; set; }

        [Browsable(false)]
        public string DICOMStudyInstanceID { get; set; }

        [Browsable(false)]
        public string DICOMPatientID { get; set; }

        [Browsable(false)]
        public string CheckinNo { get; set; }

        [Browsable(false)]
        [Description("研究对象ID")]
        public string EDCSubjectID { get; set; }

        [Browsable(false)]
        [Description("临床项目ID")]
        public string EDCProjectID { get; set; }

        [Browsable(false)]
        [Description("访视ID")]
        public string EDCFollowUpID { get; set; }

        /// <summary>
        /// The join key for Institution below, and also printed as the last slot of ToString.
        /// </summary>
        [Browsable(false)]
        public int? InstitutionId { get; set; }

        /// <summary>
        /// Joined from InstitutionId to ID in the institutions table; NotMapped and Computed keep
        /// it out of writes.
        /// </summary>
        [LeftJoin("institutions", "InstitutionId", "ID")]
        [NotMapped]
        [Computed]
        [Browsable(false)]
        public Institution Institution { get; set; }

        /// <summary>
        /// Lives only in memory: it is not mapped, not written by Dapper.Contrib and left out of
        /// Newtonsoft JSON.
        /// </summary>
        [Browsable(false)]
        [JsonIgnore]
        [NotMapped]
        [Computed]
        public bool HasExamCount { get; set; }

        [Browsable(false)]
        [Description("收费状态")]
        public string Chargestate { get; set; }

        /// <summary>
        /// Slots join last name and first name with no separator, and a null Patient leaves its two
        /// slots empty. Example: Uid W1, TargetDevice D1, InstitutionId 3 and everything else null
        /// give W1,[][][][][D1][][3].
        /// </summary>
        public override string ToString()
        {
            return $"{Uid},[{CheckinNo}][{this.Patient?.LastName}{this.Patient?.FirstName}][{this.Patient?.Code}][{ TimeBegin}][{TargetDevice}][{Status}][{InstitutionId}]";
        }
    }
}
