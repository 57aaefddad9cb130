/*
 * Defines the stored rows and query filters for channel messages, dictionaries, audit logs,
 * configuration, message templates and reports, plus plain statistic shapes. Classes marked
 * [Table] map one row each to the named table, with the [Key] property as its identifier. Members
 * marked both [NotMapped] and Dapper.Contrib [Computed] are left out of writes and are filled or
 * derived in memory; several of them convert a stored DateTime to local time on each read.
 * Dictionary and DictionaryItem work as a pair: items arrive through a left join and are looked up
 * by key with TryGet. Report also carries in-memory payloads, which Clone leaves behind.
 */
using AutoMapper;
using Telvevan.Core.Connectivity;
using MicroOrm.Dapper.Repositories.Attributes.Joins;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.ComponentModel.DataAnnotations;

namespace Telvevan.Core.Data {
    /// <summary>
    /// 审计日志查询模型
    /// </summary>
    public class AuditLogFilter {
        /// <summary>
        /// Place holds several values here, while AuditLog.Place stores a single string per row;
        /// both time bounds are nullable.
        /// </summary>
        public string[] Place { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
    }

    /// <summary>
    /// 报文表
    /// </summary>
    [Table("channel_message")]
    public class ChannelMessage {
        [Key]
        public int ID { get; set; }
        public string ExternalId { get; set; }
        public int ChannelId { get; set; }
        public string Tag { get; set; }
        public string RawMessage { get; set; }
        public string StructMessage { get; set; }
        /// <summary>
        /// ArrivedAt and UpdatedAt feed the LocalTime properties below, where ToLocalTime treats a
        /// value whose Kind is Unspecified as UTC, so these columns are read as UTC times.
        /// </summary>
        public DateTime? ArrivedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public JobStatus Status { get; set; }
        public bool? IsSuccess { get; set; }
        public int Attempts { get; set; }
        public string Error { get; set; }
        public bool? IsResend { get; set; }
        public int ProcessTime { get; set; }
        public ContentTypes ContentType { get; set; }

        public string MachineName { get; set; }

        /// <summary>
        /// Carrying both [NotMapped] and Dapper.Contrib's [Computed] keeps ChannelName out of
        /// inserts and updates under either attribute set, so it only ever holds a value assigned
        /// in memory.
        /// </summary>
        [NotMapped]
        [Dapper.Contrib.Extensions.Computed] // Dapper.Contrib
        public string ChannelName { get; set; }

        [NotMapped]
        [Dapper.Contrib.Extensions.Computed] // Dapper.Contrib
        public DateTime? ArrivedAtLocalTime {
            get {
                // The null-conditional turns a missing ArrivedAt into null instead of throwing; a
                // Utc or Unspecified value is shifted to the machine's time zone, while a Local
                // one comes back unchanged.
                return this.ArrivedAt?.ToLocalTime();
            }
        }

        [NotMapped]
        [Dapper.Contrib.Extensions.Computed] // Dapper.Contrib
        public DateTime? UpdatedAtLocalTime {
            get {
                return this.UpdatedAt?.ToLocalTime();
            }
        }

        /// <summary>
        /// Null members such as ExternalId or IsSuccess format as empty text, so this never throws
        /// on a partly filled message; ArrivedAt is printed as stored, not in local time.
        /// </summary>
        public override string ToString() {
            return string.Format("Id={0}, ChannelId={1}, ExternalId={2}, Tag={3}, IsSuccess={4}, ArrivedAt={5}", this.ID, this.ChannelId, this.ExternalId, this.Tag, this.IsSuccess, this.ArrivedAt);
        }
    }

    public class ChannelMessageFilter {
        public int ChannelId { get; set; }
        public int[] ChannelIdArray { get; set; }
        public TimeRange ArrivedAt { get; set; }
        public TimeRange UpdatedAt { get; set; }
        public int[] JobStatusArray { get; set; }
        public override string ToString() {
            string s = string.Empty;
            if (this.ChannelIdArray != null) {
                // ChannelId is printed only inside this segment, ahead of the array values:
                // ChannelId 3 with ChannelIdArray {1,2} gives "ChannelIdArray [3,1,2],", and with
                // a null array ChannelId does not appear at all.
                s += string.Format("ChannelIdArray [{0},{1}],", this.ChannelId, string.Join(",", this.ChannelIdArray));
            }
            if (this.JobStatusArray != null) {
                s += "JobStatusArray [" + string.Join(",", this.JobStatusArray) + "],";
            }
            // A null TimeRange formats as empty text, giving " ArrivedAt ,"; every segment ends in
            // a comma, the last one included.
            s += string.Format(" ArrivedAt {0},", this.ArrivedAt);
            s += string.Format(" UpdatedAt {0},", this.UpdatedAt);
            return s;
        }
    }

    /// <summary>
    /// 覆盖dic_config repository
    /// </summary>
    [Table("dic_config")]
    public class DicConfig{
        [Key]
        public int ID { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public DateTime? UpdateTime { get; set; }
        /// <summary>
        /// CreateTime is not nullable, so an unset instance carries DateTime.MinValue, while
        /// UpdateTime stays null until assigned.
        /// </summary>
        public DateTime CreateTime { get; set; }

    }

    /// <summary>
    /// 审计日志
    /// </summary>
    [Table("audit_log")]
    public class AuditLog {
        [Key]
        public int ID { get; set; }

        public int? UserId { get; set; }

        public string UserName { get; set; }

        public string RoleName { get; set; }

        public string IP { get; set; }

        public string Place { get; set; }

        public string Operate { get; set; }

        public string Result { get; set; }

        public string Notes { get; set; }

        public DateTime CreateTime { get; set; }

        /// <summary>
        /// CreateTime is read as UTC when its Kind is Unspecified; [JsonIgnore] keeps this derived
        /// value out of Json.NET output, so serialized audit logs carry only CreateTime.
        /// </summary>
        [JsonIgnore]
        [NotMapped]
        [Dapper.Contrib.Extensions.Computed] // Dapper.Contrib
        public DateTime CreateTimeLocal {
            get {
                return this.CreateTime.ToLocalTime();
            }
        }
    }

    /// <summary>
    /// repository
    /// </summary>
    [Table("migratedata_config")]
    public class MigratedataConfig {
        [Key]
        public int ID { get; set; }
        public int DbType { get; set; }
        public string DatabaseConfig { get; set; }
        public string DatabaseName { get; set; }
        /// <summary>
        /// State and DbType are plain integers with no enum attached, so nothing here limits their
        /// range.
        /// </summary>
        public int State { get; set; }
        public int Attempts { get; set; }
        public string Notes { get; set; }
        public DateTime? UpdateTime { get; set; }
        public DateTime CreateTime { get; set; }
    }

    [Table("database_config")]
    public class DatabaseConfig {
        [Key]
        public int ID { get; set; }
        public int DbType { get; set; }
        public string ServerName { get; set; }
        public int Port { get; set; }
        public string DataBaseName { get; set; }
        public string UserName { get; set; }
        public string PassWord { get; set; }
        public int CreateType { get; set; }
        public DateTime CreateTime { get; set; }
    }

    [Table("fsconnect_dictionary")]
    public class Dictionary {
        [Key]
        public int ID { get; set; }
        public string ExternalID { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public DateTime? Ts { get; set; }

        /// <summary>
        /// The join attribute ties this list to fsconnect_dictionary_item rows whose DictionaryID
        /// equals this ID; Items stays null when the dictionary is loaded without the join, and
        /// TryGet then reports no match.
        /// </summary>
        [LeftJoin("fsconnect_dictionary_item", "ID", "DictionaryID")]
        [NotMapped]
        [Dapper.Contrib.Extensions.Computed] // Dapper.Contrib
        public List<DictionaryItem> Items { get; set; }
        /// <summary>
        /// Returns the first item whose Key matches under ordinal, case-insensitive comparison, so
        /// "male" finds an item keyed "MALE". A null or empty key throws ArgumentNullException
        /// before the list is touched, and a null Items list yields false with item set to null.
        /// </summary>
        public bool TryGet(string key, out DictionaryItem item) {
            if (string.IsNullOrEmpty(key)) {
                throw new ArgumentNullException("key");
            }
            item = this.Items?.Find(p => {
                return string.Equals(key, p.Key, StringComparison.OrdinalIgnoreCase);
            });
            return item != null;
        }
    }

    [Table("fsconnect_dictionary_item")]
    public class DictionaryItem {
        [Key]
        public int ID { get; set; }
        public string ExternalID { get; set; }
        public int DictionaryID { get; set; }
        public string Key { get; set; }
        public string DisplayValue { get; set; }
        public ValueTypeEnum? ValueType { get; set; }
        public string Value { get; set; }
        public DateTime? Ts { get; set; }

        public override string ToString() {
            return this.DisplayValue;
        }

        /// <summary>
        /// Identity is the ID alone: two items with the same ID but different Key or Value compare
        /// equal, and unsaved items, all with ID 0, equal one another. GetHashCode uses the same
        /// ID, which keeps hash sets and dictionaries consistent with Equals.
        /// </summary>
        public override bool Equals(object obj) {
            DictionaryItem di = obj as DictionaryItem;
            if (di != null) {
                return this.ID == di.ID;
            } else {
                return false;
            }
        }

        public override int GetHashCode() {
            return this.ID.GetHashCode();
        }
    }

    /// <summary>
    /// 检索词
    /// </summary>
    public class ExamFilter {
        public ReportStatus? ReportStatus { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public string ExamUID { get; set; }
        public string Label { get; set; }
        
        /// <summary>
        /// These two flags are public fields rather than properties and start false. Predicate
        /// below is an expression tree over Exam, so it can be inspected or translated as well as
        /// compiled and run.
        /// </summary>
        public bool hasReportUnboundFilter = false;
        public bool hasReportManualOrderFilter = false;

        public Expression<Func<Exam, bool>> Predicate { get; set; }
        public TimeRange TimeRange { get; set; }
        public string Devices { get; set; }
        public int? PublishStatus { get; set; }
        public bool IsDesc { get; set; }
        public string OrderField { get; set; }
        public bool IsScore { get; set; }

        public int PageIndex { get; set; }
        public int PageSize { get; set; }

        /// <summary>
        /// Null Name, Code or ExamUID concatenate as empty strings, so an empty filter prints " -
        /// - ".
        /// </summary>
        public override string ToString() {
            return this.Name + " - " + this.Code + " - " + this.ExamUID;
        }
    }

    /// <summary>
    /// repository
    /// </summary>
    [Table("message_template")]
    public class MessageTemplate {
        /// <summary>
        /// TemplateID is a string key supplied by the caller: Dapper.Contrib's [ExplicitKey] makes
        /// an insert write this value instead of expecting the database to generate one.
        /// </summary>
        [Key, Dapper.Contrib.Extensions.ExplicitKey]
        public string TemplateID { get; set; }
        public string TemplateName { get; set; }
        public string TemplateText { get; set; }
        /// <summary>
        /// [JsonIgnore] keeps DebugText out of Json.NET output, so it is dropped whenever templates
        /// are serialized.
        /// </summary>
        [JsonIgnore]
        public string DebugText { get; set; }
        public Telvevan.Core.Enums.TemplateEngineType TemplateEngine { get; set; }
        public bool? IsDeleted { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public Telvevan.Core.Connectivity.ContentTypes ContentType { get; set; }
    }

    public class MessageTemplateFilter {
        public string TemplateName { get; set; }
        public override string ToString() {
            // A null TemplateName prints as empty text rather than as null.
            return this.TemplateName ?? "";
        }
    }

    public class PatientFilter {
        public string PatientName { get; set; }
        public string PatientCode { get; set; }
        public override string ToString() {
            return this.PatientName + " - "+ this.PatientCode;
        }
    }

    [Table("fsconnect_report")]
    public class Report : ICloneable {
        [Key]
        public int ID { get; set; }
        public string HashId { get; set; }
        public string ExamId { get; set; }
        public string PatientId { get; set; }
        public string DsPatientUid { get; set; }

        /// <summary>
        /// Exam, Patient and the binary payloads are in-memory companions of the row: they are
        /// excluded from writes and are not copied by Clone.
        /// </summary>
        [NotMapped]
        [Dapper.Contrib.Extensions.Computed] // Dapper.Contrib
        public Exam Exam { get; set; }
        [NotMapped]
        [Dapper.Contrib.Extensions.Computed] // Dapper.Contrib
        public Patient Patient { get; set; }
        [NotMapped]
        [Dapper.Contrib.Extensions.Computed] // Dapper.Contrib
        public byte[] ReportBinary { get; set; }
        /// <summary>
        /// 用于生成的备用文件
        /// </summary>
        [NotMapped]
        [Dapper.Contrib.Extensions.Computed] // Dapper.Contrib
        public byte[] ReportPDFBinary { get; set; }
        /// <summary>
        /// 用于生成的备用文件
        /// </summary>
        [NotMapped]
        [Dapper.Contrib.Extensions.Computed] // Dapper.Contrib
        public List<byte[]> ReportJPEGBinary { get; set; }

        public string Format { get; set; }
        public string Path { get; set; }
        public ReportStatus Status { get; set; }
        public DateTime CreatedAt { get; set; }
        public bool? IsDeleted { get; set; }

        /// <summary>
        /// Copies only the row columns from ID through CreatedAt. IsDeleted and the computed Exam,
        /// Patient and binary members keep their defaults on the copy, and HashId is copied
        /// unchanged, so the clone shares it until NewHashId is called.
        /// </summary>
        public object Clone() {
            return new Report() {
                ID = this.ID,
                HashId = this.HashId,
                ExamId = this.ExamId,
                PatientId = this.PatientId,
                DsPatientUid = this.DsPatientUid,
                Format = this.Format,
                Path = this.Path,
                Status = this.Status,
                CreatedAt = this.CreatedAt,
            };
        }
        /// <summary>
        /// 生成新的HashId
        /// </summary>
        /// <returns></returns>
        public string NewHashId() {
            // Overwrites HashId in place with a new GUID in "N" format, which is 32 hex digits
            // with no hyphens, and returns that same value.
            this.HashId = Guid.NewGuid().ToString("N");
            return this.HashId;
        }
    }

    /// <summary>
    /// 和worklist的查询结果合并在一起
    /// </summary>
    public class ExamBasic {
        public string ExamUID { get; set; }
        public string PatientId { get; set; }
        public DateTime? Date { get; set; }
        public int? CAP { get; set; }
        public int? StiffnessMedianValue { get; set; }
        /// <summary>
        /// The stored integer is in tenths: a StiffnessMedianValue of 75 gives 7.5. A null value
        /// stays null, because dividing an int? by a double lifts the result to double?.
        /// </summary>
        public double? StiffnessMedian {
            get { return this.StiffnessMedianValue / 10.0; }
        }
        public bool? IsDeleted { get; set; }
        public string WorklistUid { get; set; }

        public ExamType ExamType { get; set; }
    }

    //FSConnect Server 统计信息.
    public class ChannelStatistic {
        public int ChannelId { get; set; }
        public ChannelStatus Status { get; set; }
        public int Received { get; set; }
        public int Queued { get; set; }
        public int Success { get; set; }
        public int Error { get; set; }
    }

    public class ExamStatistic {
        /// <summary>
        /// 检查实际日期
        /// </summary>
        public DateTime ExamDate { get; set; }
        /// <summary>
        /// 检查实际日期患者总数
        /// </summary>
        public int ExamCount { get; set; }
    }
}
