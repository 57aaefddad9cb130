/*
 * Declares the data-access context that hands out one Dapper repository per entity. The entities
 * include exams, patients, PPE keys and exams, scoring, clinical studies, subjects, channels and
 * their settings, logs and messages, users, roles, reports, institutions, licensed devices,
 * dictionaries and configuration. It also starts database transactions. Every repository is a
 * get-only property, so callers take repositories from the context and cannot replace them.
 */
using System.Data;
using System.Data.SqlClient;
using MicroOrm.Dapper.Repositories;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Data.PPEModel;
using System.Data.Common;

namespace Telvevan.Business.Service
{
    public interface IDbContext
    {
        IDapperRepository<Exam> ExamRepo { get; }
        IDapperRepository<Patient> PatientRepo { get; }
        IDapperRepository<RealtimePPEKeyPayload> RealtimePPEKeyPayloadRepo { get; }
        IDapperRepository<RealtimePPEKey> RealtimePPEKeyRepo { get; }
        IDapperRepository<PPEExam> PPEExamRepo { get; }
        /// <summary>
        /// DataManagementview is the same row type IPPEExamService returns from
        /// GetExamsByPPEKeyAsync.
        /// </summary>
        IDapperRepository<DataManagementview> DataMagementInfoRepo { get; }
        IDapperRepository<ScoreIllustrate> ScoreIllustrateRepo { get; }
        IDapperRepository<ScoreCalculation> ScoreCalculationRepo { get; }
        IDapperRepository<ScoreMedicalIndexIllustrate> ScoreMedicalIndexIllustrateRepo { get; }
        IDapperRepository<ScoreMedicalIndexValue> ScoreMedicalIndexValueRepo { get; }
        IDapperRepository<ClinicalStudy> StudyRepo { get; }
        IDapperRepository<Subject> SubjectRepo { get; }
        IDapperRepository<ChannelInstance> ChannelRepo { get; }
        IDapperRepository<InBoundSetting> InBoundRepo { get; }
        IDapperRepository<OutBoundSetting> OutBoundRepo { get; }
        IDapperRepository<ChannelLog> ChannelLogRepo { get; }
        IDapperRepository<ChannelMessage> ChannelMessageRepo { get; }
        /// <summary>
        /// User, Role and Report carry a Core.Data prefix, while Institution, InstitutionDevice and
        /// InstitutionUser carry a Core prefix.
        /// </summary>
        IDapperRepository<Core.Data.User> UserRepo { get; }
        IDapperRepository<Core.Data.Role> RoleRepo { get; }
        IDapperRepository<Core.Data.Report> ReportRepo { get; }
        IDapperRepository<Core.Institution> InstitutionRepo { get; }
        IDapperRepository<Core.InstitutionDevice> InstitutionDeviceRepo { get; }
        IDapperRepository<Core.InstitutionUser> InstitutionUserRepo { get; }
        IDapperRepository<LicDevice> LicDeviceRepo { get; }
        IDapperRepository<DatabaseConfig> DatabaseConfigRepo { get; }
        IDapperRepository<DeviceProperty> DevicePropertyRepo { get; }
        /// <summary>
        /// BatchProcessDataView is the row type IBatchProcessService returns.
        /// </summary>
        IDapperRepository<BatchProcessDataView> BatchProcessViewDataRepo { get; }
        IDapperRepository<TaskEditInfo> TaskEditInfoRepo { get; }
        IDapperRepository<Dictionary> DictionaryRepo { get; }
        /// <summary>
        /// InstitutionImage is the entity IInstitutionImageService reads and writes.
        /// </summary>
        IDapperRepository<InstitutionImage> InstitutionImageRepo { get; }
        IDapperRepository<ExamSign> ExamSignRepo { get; }
        IDapperRepository<DictionaryItem> DictionaryItemRepo { get; }
        IDapperRepository<ConfigParameters> ConfigParametersRepo { get; }
        IDapperRepository<ExamElasticimage> ExamElasticimage { get; }
        /// <summary>
        /// The isolation level is nullable, so a caller may pass null instead of choosing one. The
        /// returned IDbTransaction is IDisposable, so the caller should dispose it after commit or
        /// rollback.
        /// </summary>
        IDbTransaction BeginTransaction(IsolationLevel? il);
    }
}
