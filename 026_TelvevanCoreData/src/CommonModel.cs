/*
 * Holds the scoring, report-template and questionnaire models: table-mapped rows for score
 * definitions, calculation records and measured values, alongside plain shapes that carry query
 * results and selections between layers. Two report-template types meet here.
 * ReportTemplateModelV1 is the stored row, and ConverToReportTemplateModel turns it into the
 * ReportTemplateModel that the rest of the code compares and hashes by template file path. The
 * conversion fixes the language, builds the full path from a directory the caller supplies, and
 * maps the stored report mode onto Usage.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;
using MicroOrm.Dapper.Repositories.Attributes.Joins;
using Telvevan.Core;
using Newtonsoft.Json;
using System.IO;

namespace Telvevan.Core.Data
{
    /// <summary>
    /// Has no table or key attributes; it is a flat shape that pairs a DictionaryItemID with its
    /// key, display and boundary text.
    /// </summary>
    public class NewIndicationBroundary
    {
        /// <summary>
        /// 主键ID
        /// </summary>
        public int ID { get; set; }
        public int DictionaryItemID { get; set; }
        public string ExternalID { get; set; }
        public string Reference { get; set; }
        public string BroundValue { get; set; }
        public string Key { get; set; }
        public string DisplayValue { get; set; }
        public string ValueDescription { get; set; }
        public string ImagePath { get; set; }
    }

    /// <summary>
    /// 患者检查
    /// </summary>
    public class PatientExam
    {
        /// <summary>
        /// 关联的patient
        /// </summary>
        public string Code { get; set; }
        public int examCount { get; set; }
        /// <summary>
        /// 关联的检查
        /// </summary>
        public string LatestESUID { get; set; }
    }

    public class PatientScore
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Gender { get; set; }
        public string DateOfBirthday { get; set; }
        public string DM_New { get; set; }
        /// <summary>
        /// The five measured values are nullable doubles, so a missing value stays null instead of
        /// reading as 0; DateOfBirthday and DM_New are kept as raw strings.
        /// </summary>
        public Nullable<double> ALT { get; set; }
        public Nullable<double> TBIL { get; set; }
        public Nullable<double> PLT { get; set; }
        public Nullable<double> ALB { get; set; }
        public Nullable<double> AST { get; set; }
    }

    /// <summary>
    /// 评分数据模型
    /// </summary>
    public class PatientScoreData
    {
        /// <summary>
        /// 患者检查记录ID
        /// </summary>
        public Nullable<int> RecordID { get; set; }
        /// <summary>
        /// 评分记录时间
        /// </summary>
        public Nullable<DateTime> DateTime { get; set; }
        /// <summary>
        /// 患者年龄
        /// </summary>
        public Nullable<int> Age { get; set; }
        /// <summary>
        /// 患者性别
        /// </summary>
        public Nullable<Gender> Gender { get; set; }
        /// <summary>
        /// 患者是否糖尿病
        /// </summary>
        public Nullable<bool> DM { get; set; }
        /// <summary>
        /// 患者评分结果
        /// ScoreIllustrateEnum:评分名
        /// double:评分结果
        /// </summary>
        public List<KeyValue<ScoreIllustrateEnum, double>> ScoreResult { get; set; }
        /// <summary>
        /// 是否被选择中
        /// </summary>
        public bool IsSelected { get; set; }
    }

    /// <summary>
    /// Each criterion is free text, one property per score name, and nothing here restricts the
    /// values.
    /// </summary>
    public class SelectedMedic
    {
        /// <summary>
        /// 选择的诊断标准
        /// </summary>
        public string LSM { get; set; }
        /// <summary>
        /// 选择的诊断标准
        /// </summary>
        public string CAP { get; set; }
        /// <summary>
        /// 选择的诊断标准
        /// </summary>
        public string FIB4 { get; set; }
        /// <summary>
        /// 选择的诊断标准
        /// </summary>
        public string FAST { get; set; }
        /// <summary>
        /// 选择的诊断标准
        /// </summary>
        public string AMAP { get; set; }
        /// <summary>
        /// 选择的诊断标准
        /// </summary>
        public string AGILE3 { get; set; }
        /// <summary>
        /// 选择的诊断标准
        /// </summary>
        public string AGILE4 { get; set; }
    }

    public class QuestionnaireAnswer
    {
        /// <summary>
        /// 式样名
        /// </summary>
        public string QuestionTitle { get; set; }
        /// <summary>
        /// 实测值
        /// </summary>
        public string answerValue { get; set; }
    }

    /// <summary>
    /// 报告版型信息模型
    /// </summary>
    public class ReportTemplateModel : IEquatable<ReportTemplateModel>
    {
        /// <summary>
        /// 显示名
        /// </summary>
        public string DisplayName { get; set; }
        /// <summary>
        /// 选择后显示名（老V版出报告后显示的文件名，数据库中处理为<文件名>-<报告标识类型值>值）
        /// </summary>
        public string SelectionName { get; set; }
        /// <summary>
        /// 模板文件全路径
        /// </summary>
        public string File { get; set; }
        /// <summary>
        /// 语言cultureInfo类型的值
        /// </summary>
        public string Language { get; set; }
        /// <summary>
        /// 使用情形
        /// </summary>
        public Nullable<Usage> Usage { get; set; }
        /// <summary>
        /// 页标识，默认值为1
        /// </summary>
        public int CurrentPage { get; set; }
        /// <summary>
        /// 许可模式
        /// </summary>
        public LicenseModeEnum LicenseModel { get; set; }
        /// <summary>
        /// 报告类型标识，用于非legacy模式下，生成报告数据后获取版型信息并解析前进行传参
        /// </summary>
        public ReportOtherType ReportOtherType { get; set; }

        /// <summary>
        /// 判等事件，替换equals操作符
        /// </summary>
        /// <param name="obj">另一个比较对象</param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // Any ReportTemplateModel goes to the typed overload below. Every other object, null
            // included, falls back to reference equality, which cannot match an object of another
            // type and so returns false.
            if (obj is ReportTemplateModel)
            {
                return this.Equals((ReportTemplateModel)obj);
            }
            else
            {
                return base.Equals(obj);
            }
        }
        /// <summary>
        /// IEquatable接口方法，用于可迭代集合类的Contains方法内判定
        /// </summary>
        /// <param name="other">另一个比较对象</param>
        /// <returns></returns>
        public bool Equals(ReportTemplateModel other)
        {
            // Two templates are equal when their File paths match under ordinal, case-sensitive
            // comparison, so "a.xml" and "A.xml" differ. DisplayName, Language and Usage are
            // ignored, which makes List.Contains treat two entries for one file as duplicates.
            // other must be non-null.
            return this.File == other.File;
        }

        /// <summary>
        /// 重写哈希功能，保持和IEquatable接口约束
        /// 与Dictionary<Key, Value>的相关操作有关
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Hashes File alone to agree with Equals. File must be set before the model is hashed,
            // and changing File while the model is a dictionary key or set member makes it
            // unreachable there.
            return this.File.GetHashCode();
        }
    }

    /// <summary>
    /// Uses Dapper.Contrib's own Table and Key attributes, which its insert and update helpers
    /// read, rather than the DataAnnotations ones used on the other rows here.
    /// </summary>
    [Dapper.Contrib.Extensions.Table("report_template")]
    public class ReportTemplateModelV1 : IEquatable<ReportTemplateModelV1>
    {
        [Dapper.Contrib.Extensions.Key]
        public int Id { get; set; }
        /// <summary>
        /// 报告版型页面名
        /// </summary>
        public string DisplayName { get; set; }
        /// <summary>
        /// 是否激活能正常显示给用户选择
        /// </summary>
        public bool IsActivate { get; set; }
        /// <summary>
        /// 报告模板配置信息的索引，唯一
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// 报告版型描述
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// 报告版型标识，对应usage
        /// </summary>
        public ReportTemplateType ReportMode { get; set; }
        /// <summary>
        /// 指标版型，对应reportotherType
        /// </summary>
        public IndicationVersion IndicationVersion { get; set; }
        /// <summary>
        /// 进入列表页面的初始次数
        /// </summary>
        public int DefaultDisplayPage { get; set; } = 1;

        public Nullable<DateTime> CreatedAt { get; set; }

        public Nullable<DateTime> UpdatedAt { get; set; }

        /// <summary>
        /// Compares by FileName only, in line with the uniqueness noted on FileName; other must be
        /// non-null.
        /// </summary>
        public bool Equals(ReportTemplateModelV1 other)
        {
            return this.FileName == other.FileName;
        }

        /// <summary>
        /// Builds a fresh model. CurrentPage comes from DefaultDisplayPage, which a new row
        /// initializes to 1, and the display name doubles as the selection name. File is
        /// fileDirectory joined with FileName, so "tpl" and "a.xml" give tpl, the platform
        /// separator, then a.xml; a rooted FileName replaces the directory outright. Language is
        /// always the fixed culture name zh-CHS. ReportOtherType is cast from IndicationVersion by
        /// underlying number, so the mapping holds only while the two enums keep matching values.
        /// </summary>
        public ReportTemplateModel ConverToReportTemplateModel(string fileDirectory)
        {
            ReportTemplateModel reportTemplateModel = new ReportTemplateModel()
            {
                CurrentPage = this.DefaultDisplayPage,
                DisplayName = this.DisplayName,
                Language = "zh-CHS",
                SelectionName = this.DisplayName,
                File= Path.Combine(fileDirectory, this.FileName),
                LicenseModel = default(LicenseModeEnum),//默认选择空，由于用户登录的许可权限构造报告类型选择列表时根据登陆用户的异步返回信息进行赋值
                ReportOtherType = (ReportOtherType)this.IndicationVersion
            };
            // Liver, Spleen, Clinical and Score map one to one by name. Any other ReportMode,
            // including a member added later, yields Usage.None, so Usage is never null on the
            // result even though the property is nullable.
            switch (this.ReportMode)
            {
                case ReportTemplateType.Liver:
                    reportTemplateModel.Usage = Usage.Liver;
                    break;
                case ReportTemplateType.Spleen:
                    reportTemplateModel.Usage = Usage.Spleen;
                    break;
                case ReportTemplateType.Clinical:
                    reportTemplateModel.Usage = Usage.Clinical;
                    break;
                case ReportTemplateType.Score:
                    reportTemplateModel.Usage = Usage.Score;
                    break;
                default:
                    reportTemplateModel.Usage = Usage.None;
                    break;
            }
            return reportTemplateModel;
        }
    }

    /// <summary>
    /// 评分数据获取返回模型
    /// </summary>
    [Table("score_medicalIndex_illustrate")]
    public class ScoreMedicalIndexIllustrate
    {
        [Key]
        public int ID { get; set; }
        public string Name { get; set; }
        public string Introduce { get; set; }
        public string Unit { get; set; }
        public string Notes { get; set; }
        public DateTime CreateTime { get; set; }
    }

    /// <summary>
    /// 患者评分计算记录模型
    /// </summary>
    [Table("score_calculation_record")]
    public class ScoreCalculationRecord
    {
        [Key]
        public int ID { get; set; }
        public int PatientID { get; set; }
        /// <summary>
        /// 关联patient的检查
        /// </summary>
        public string ExamUID { get; set; }
        /// <summary>
        /// 由patinet的临床检查时间计算得到
        /// </summary>
        public string CalculationIds { get; set; }
        public string Notes { get; set; }
        public DateTime CreateTime { get; set; }
        /// <summary>
        /// Age, Gender and DM are nullable so a record can leave them out, while IsDelete and
        /// ReportStatus always carry a value, defaulting to false and to the enum's zero member.
        /// </summary>
        public int? Age { get; set; }
        public Gender? Gender { get; set; }
        public bool? DM { get; set; }
        public bool IsDelete { get; set; }
        public ReportStatus ReportStatus { get; set; }

        /// <summary>
        /// 评分记录关联的worklist
        /// </summary>
        public string WorklistUid { get; set; }

    }

    /// <summary>
    /// ALT检查值
    /// </summary>
    [Table("score_medicalIndex_value")]
    public class ScoreMedicalIndexValue
    {
        [Key]
        public int ID { get; set; }
        /// <summary>
        /// Each row holds one Result for a given illustrate ID, patient ID and calculation record
        /// ID, stored as plain integers with no join attributes.
        /// </summary>
        public int MedicalIllustrateID { get; set; }
        public int PatientID { get; set; }
        public int ScoreCalRecordID { get; set; }
        public double Result { get; set; }
        /// <summary>
        /// 备注，仅用于面积计算
        /// </summary>
        public string Notes { get; set; }
        public DateTime CreateTime { get; set; }
        public bool IsDelete { get; set; }
    }

    /// <summary>
    /// 评分和ILL指标的关系类
    /// </summary>
    [Table("score_calculation")]
    public class ScoreCalculation
    {
        [Key]
        public int ID { get; set; }
        public int IllustrateID { get; set; }
        public int PatientID { get; set; }
        public double Result { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreateTime { get; set; }
    }

    /// <summary>
    /// 评分数据获取返回模型
    /// </summary>
    [Table("score_illustrate")]
    public class ScoreIllustrate
    {
        [Key]
        public int ID { get; set; }
        public string Name { get; set; }
        public string Introduce { get; set; }
        public string CalculationPublicity { get; set; }
        public string Notes { get; set; }
        public DateTime CreateTime { get; set; }
    }
}
