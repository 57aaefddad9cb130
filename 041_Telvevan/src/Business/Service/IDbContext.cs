/*
 * Data-access contract the services depend on: one read-only IDapperRepository property per entity
 * or view type, plus BeginTransaction for work that needs a transaction. DbContext implements it
 * by building a new MySQL repository on every property read, so two reads of a property do not
 * give the same repository object.
 */
using MicroOrm.Dapper.Repositories;
using MicroOrm.Dapper.Repositories.DbContext;
using System.Data;
using Telvevan.Core.Data;
using Telvevan.Core;
using Telvevan.Core.Data.PPEModel;

namespace Telvevan.Business.Service
{
    public interface IDbContext
    {
        IDapperRepository<DataManagementview> DataMagementInfoRepo { get; }
        IDapperRepository<PPEExam> PPEExamRepo { get; }
        IDapperRepository<RealtimePPEKeyPayload> RealtimePPEKeyPayloadRepo { get; }    
        IDapperRepository<BatchProcessDataView> BatchProcessViewDataRepo { get; }    
        IDapperRepository<DeviceProperty> DevicePropertyRepo { get; }    
        IDapperRepository<Exam> ExamRepo { get; }
        IDapperRepository<RealtimePPEKey> RealtimePPEKeyRepo { get; }
        IDapperRepository<Patient> PatientRepo { get; }
        IDapperRepository<ScoreIllustrate> ScoreIllustrateRepo { get; }
        IDapperRepository<ScoreCalculation> ScoreCalculationRepo { get; }
        IDapperRepository<ScoreMedicalIndexIllustrate> ScoreMedicalIndexIllustrateRepo { get; }
        IDapperRepository<ScoreMedicalIndexValue> ScoreMedicalIndexValueRepo { get; }
        IDapperRepository<Institution> InstitutionRepo { get; }
        IDapperRepository<InstitutionDevice> InstitutionDeviceRepo { get; }
        IDapperRepository<InstitutionUser> InstitutionUserRepo { get; }
        IDapperRepository<LicDevice> LicDeviceRepo { get; }
        IDapperRepository<ClinicalStudy> StudyRepo { get; }
        IDapperRepository<Subject> SubjectRepo { get; }
        IDapperRepository<ChannelInstance> ChannelRepo { get; }
        IDapperRepository<InBoundSetting> InBoundRepo { get; }
        IDapperRepository<OutBoundSetting> OutBoundRepo { get; }
        IDapperRepository<TaskEditInfo> TaskEditInfoRepo { get; }

        IDapperRepository<ChannelLog> ChannelLogRepo { get; }
        IDapperRepository<ChannelMessage> ChannelMessageRepo { get; }
        IDapperRepository<User> UserRepo { get; }
        IDapperRepository<Role> RoleRepo { get; }
        IDapperRepository<Core.Data.Report> ReportRepo { get; }
        IDapperRepository<DatabaseConfig> DatabaseConfigRepo { get; }
        /// <summary>
        /// Dictionary here is the non-generic model type, not the collections class.
        /// </summary>
        IDapperRepository<Dictionary> DictionaryRepo { get; }
        IDapperRepository<DictionaryItem> DictionaryItemRepo { get; }
        IDapperRepository<InstitutionImage> InstitutionImageRepo { get; }
        /// <summary>
        /// Named without the Repo suffix used by the other members; implementations must use this
        /// exact name.
        /// </summary>
        IDapperRepository<ExamElasticimage> ExamElasticimage { get; }
        IDapperRepository<ExamSign> ExamSignRepo { get; }
        IDapperRepository<ConfigParameters> ConfigParametersRepo { get; }
        /// <summary>
        /// il is optional. DbContext maps null to ReadCommitted and returns a transaction on an
        /// already opened connection, which the caller must dispose.
        /// </summary>
        IDbTransaction BeginTransaction(IsolationLevel? il = null);

    }
}
