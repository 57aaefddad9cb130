/*
 * Holds two data shapes. ReportCollection maps a stored report row in fsconnect_collection_report,
 * links exam, patient and worklist by ID, and keeps in-memory binaries and view data out of
 * persistence; it can also give itself a fresh hash ID and make a partial copy of its fields.
 * DataManagementview is a flat, mostly string record of an exam, where Description attributes
 * supply labels and Browsable(false) attributes hide internal fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using Dapper.Contrib.Extensions;
using Telvevan.FSConnect.Localization;

namespace Telvevan.Core.Data
{
    [System.ComponentModel.DataAnnotations.Schema.Table("fsconnect_collection_report")]
    public class ReportCollection
    {
        [System.ComponentModel.DataAnnotations.Key]
        public int ID { get; set; }

        /// <summary>
        /// Set by NewHashId to a 32-hex-digit GUID string without dashes.
        /// </summary>
        public string HashId { get; set; }

        public string ExamUid { get; set; }

        public string PatientId { get; set; }

        public string WorklistUid { get; set; }

        public string Format { get; set; }
        public string Path { get; set; }
        /// <summary>
        /// Held as the ReportStatus enum, whereas ReportCache keeps its status as a string.
        /// </summary>
        public ReportStatus Status { get; set; }

        public DateTime CreatedAt { get; set; }

        public bool? IsDeleted { get; set; }

        public int RecordId { get; set; }

        /// <summary>
        /// NotMapped and Computed keep this member and the three binary members below out of both
        /// DataAnnotations-based mapping and Dapper.Contrib inserts and updates, so they live only
        /// in memory.
        /// </summary>
        [NotMapped]
        [Computed]
        public BatchProcessDataView BatchProcessViewData { get; set; }

        [NotMapped]
        [Computed]
        public byte[] ReportBinary { get; set; }

        [NotMapped]
        [Computed]
        public byte[] ReportPDFBinary { get; set; }

        /// <summary>
        /// A list, so one report can carry several JPEG byte arrays.
        /// </summary>
        [NotMapped]
        [Computed]
        public List<byte[]> ReportJPEGBinary { get; set; }

        /// <summary>
        /// Returns a new object with ID, HashId, the exam, worklist and patient IDs, format, path,
        /// status and creation time copied; RecordId and IsDeleted stay at their defaults, and none
        /// of the computed binaries or view data are carried over. It is returned as object, so
        /// callers must cast it.
        /// </summary>
        public object Clone()
        {
            return new ReportCollection
            {
                ID = ID,
                HashId = HashId,
                ExamUid = ExamUid,
                WorklistUid = WorklistUid,
                PatientId = PatientId,
                Format = Format,
                Path = Path,
                Status = Status,
                CreatedAt = CreatedAt
            };
        }

        /// <summary>
        /// Overwrites HashId in place with a new GUID in "N" format (32 hex digits, no dashes) and
        /// returns the same value, so calling it twice keeps only the second ID.
        /// </summary>
        public string NewHashId()
        {
            HashId = Guid.NewGuid().ToString("N");

            return HashId;
        }



    }
    /// <summary>
    /// Flat view of an exam record for display: nearly every field is a string, Description gives
    /// the shown label, and Browsable(false) hides internal IDs and flags.
    /// </summary>
    public class DataManagementview
    {
        /// <summary>
        /// Browsable(false) hides this property from property-based displays without removing it
        /// from the object.
        /// </summary>
        [Browsable(false)]
        public string WorklistUid { get; set; }
        [Browsable(false)]
        public string ESUID { get; set; }
        [Description("名")]
        public string FirstName { get; set; }
        [Description("姓")]
        public string LastName { get; set; }
        [Description("出生日期")]
        public string DateofBirth { get; set; }
        [Description("性别")]
        public string Gender { get; set; }
        [Description("患者代码")]
        public string Code { get; set; }
        [Description("身高")]
        public string Height { get; set; }
        [Description("体重")]
        public string Weight { get; set; }
        [Browsable(false)]
        public string ExamUid { get; set; }
        [Description("检查类型")]
        public string ExamType { get; set; }
        [Description("E值")]
        public string StiffnessMedianValue { get; set; }
        [Description("CAP值")]
        public string EnhancedCapMean { get; set; }
        [Description("设备型号")]
        public string DeviceSerialNumber { get; set; }
        [Browsable(false)]
        public string Timestamp { get; set; }
        [Browsable(false)]
        public string Source { get; set; }
        [Description("操作者")]
        public string Operator { get; set; }
        [Browsable(false)]
        public string Dspatientuid { get; set; }
        [Browsable(false)]
        public string HospitalcardNo { get; set; }
        [Browsable(false)]
        public string AeraCode { get; set; }
        [Browsable(false)]
        public string AeraName { get; set; }
        [Browsable(false)]
        public string Active { get; set; }
        /// <summary>
        /// Has neither a Description nor a Browsable attribute, so it stays visible without a
        /// label; the same holds for PatientWeight, ReferringPhysician and several score fields
        /// below.
        /// </summary>
        public string Origin { get; set; }
        [Browsable(false)]
        public string Messageid { get; set; }
        [Description("医师意见")]
        public string Comment { get; set; }
        [Browsable(false)]
        public string Emrmessageid { get; set; }
        [Browsable(false)]
        public string Isarrived { get; set; }
        [Browsable(false)]
        public string Status { get; set; }
        [Description("导诊时间")]
        public string Timearrival { get; set; }
        [Browsable(false)]
        public string Timebegin { get; set; }
        [Browsable(false)]
        public string Timeend { get; set; }
        [Browsable(false)]
        public string Patientid { get; set; }
        [Description("住院号")]
        public string InPatientNo { get; set; }
        [Description("门诊号")]
        public string OutPatientNo { get; set; }
        [Description("床号")]
        public string BedNo { get; set; }
        [Description("患者类型")]
        public string PatientType { get; set; }
        [Description("申请科室编码")]
        public string ApplyDeptCode { get; set; }
        [Description("申请科室名称")]
        public string ApplyDeptName { get; set; }
        [Description("申请医生编号")]
        public string ApplyDocNo { get; set; }
        [Description("申请医生姓名")]
        public string ApplyDocName { get; set; }
        [Description("操作科室名称")]
        public string OpDeptName { get; set; }
        [Description("操作科室编号")]
        public string OpDeptCode { get; set; }
        [Description("操作医生编号")]
        public string OperatorNo { get; set; }
        [Browsable(false)]
        public string IsDeleted { get; set; }

        /// <summary>
        /// Unlike most fields here, a nullable DateTime rather than a string.
        /// </summary>
        [Description("检查时间")]
        public DateTime? Date { get; set; }
        [Description("适应症")]
        public string Indication { get; set; }
        [Description("CAP-IQR")]
        public string CAPIQR { get; set; }
        [Description("E-IQR")]
        public string StiffnessIQRValue { get; set; }

        [Browsable(false)]
        public bool IsEnhancedAlgorithm { get; set; }

        [Description("CAP-IQR(连续CAP)")]
        public string EnhancedCapSD { get; set; }

        /// <summary>
        /// Carries the same Description label as EnhancedCapMean.
        /// </summary>
        [Description("CAP值")]
        public string CAPMedian { get; set; }
        [Browsable(false)]
        public string PatientHeight { get; set; }
        public string PatientWeight { get; set; }
        public string ReferringPhysician { get; set; }
        /// <summary>
        /// An int rather than a string, unlike the fields around it.
        /// </summary>
        [Description("部位")]
        public int ExamOrgan { get; set; }

        [Description("AST")]
        public string AST { get; set; }
        public string ALT { get; set; }
        public string ALB { get; set; }
        public string TBIL { get; set; }
        public string PLT { get; set; }
        [Description("FAST")]
        public string FAST { get; set; }
        public string AMAP { get; set; }
        public string FIB4 { get; set; }
        public string Agile3 { get; set; }
        public string Agile4 { get; set; }

        [Description("联系方式")]
        public string Contact { get; set; }
    }
}
