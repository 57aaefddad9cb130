/*
 * Represents a score record in the fsconnect_reportScore table. ID, HashId, the exam and patient
 * identifiers, the record ID, format, path, status and timestamps are stored columns. The score
 * data, exam, patient and binary payloads are marked NotMapped and Computed, so they exist only in
 * memory. NewHashId replaces HashId with a fresh GUID string, and Clone copies the scalar columns
 * into a new Report.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Telvevan.Core.Data
{
    [Table("fsconnect_reportScore")]
    public class ReportScore
    {
        /// <summary>
        /// 分值主键，唯一标识
        /// </summary>
        [Key]
        public int ID { get; set; }
        /// <summary>
        /// 分值渲染 Hashid
        /// </summary>
        public string HashId { get; set; }

        /// <summary>
        /// 对应报告条目ID
        /// </summary>
        public string ExamId { get; set; }
        /// <summary>
        /// The patient identifiers are stored as text next to ExamId.
        /// </summary>
        public string PatientId { get; set; }
        public string DsPatientUid { get; set; }
        /// <summary>
        /// 指标选择的记录ID
        /// </summary>
        public int RecordId { get; set; }
        /// <summary>
        /// 包含所有评估值 渲染时会使用
        /// </summary>
        [NotMapped]
        [Dapper.Contrib.Extensions.Computed]
        public ScoreCaculatorRecordModel ScoreData { get; set; }

        /// <summary>
        /// 诊断条目
        /// </summary>
        [NotMapped]
        [Dapper.Contrib.Extensions.Computed]
        public Exam Exam { get; set; }
        /// <summary>
        /// This is filled separately, and the mappers neither read nor write it.
        /// </summary>
        [NotMapped]
        [Dapper.Contrib.Extensions.Computed]
        public Patient Patient { get; set; }

        /// <summary>
        /// 像素证书Bytes
        /// </summary>
        [NotMapped]
        [Dapper.Contrib.Extensions.Computed]
        public byte[] ReportBinary { get; set; }

        /// <summary>
        /// The PDF bytes live only in memory, like the other binary members.
        /// </summary>
        [NotMapped]
        [Dapper.Contrib.Extensions.Computed]
        public byte[] ReportPDFBinary { get; set; }

        /// <summary>
        /// 图片生成报告PDF的报告图片
        /// </summary>
        [NotMapped]
        [Dapper.Contrib.Extensions.Computed]
        public List<byte[]> ReportImagesBinary { get; set; }
        public string Format { get; set; }
        public string Path { get; set; }
        public ReportStatus Status { get; set; }
        public DateTime CreatedAt { get; set; }
        public bool? IsDeleted { get; set; }
        /// <summary>
        /// The listed scalar values go into a new Report, and the byte arrays and loaded entities
        /// stay with this instance.
        /// </summary>
        public object Clone()
        {
            return new Report
            {
                ID = ID,
                HashId = HashId,
                ExamId = ExamId,
                PatientId = PatientId,
                DsPatientUid = DsPatientUid,
                Format = Format,
                Path = Path,
                Status = Status,
                CreatedAt = CreatedAt
            };
        }

        public string NewHashId()
        {
            // The N format gives 32 hex digits with no hyphens, and HashId is overwritten even if
            // it was already set, then returned.
            HashId = Guid.NewGuid().ToString("N");
            return HashId;
        }
    }
}
