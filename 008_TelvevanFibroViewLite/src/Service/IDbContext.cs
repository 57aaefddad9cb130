/*
 * Gives services one object for reaching the database: a transaction factory plus a read-only
 * Dapper repository for each entity type, from exams, patients, scores and studies through
 * channels, users and reports to institutions, licensed devices and database settings.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using MicroOrm.Dapper.Repositories;
using System.Data;

namespace Telvevan.FibroViewLite.Service
{
    public interface IDbContext
    {
        /// <summary>
        /// The isolation level is nullable, so a caller may pass null. The returned IDbTransaction
        /// goes to the caller, who must commit or roll it back and dispose it.
        /// </summary>
        IDbTransaction BeginTransaction(IsolationLevel? il);       
        IDapperRepository<Exam> ExamRepo { get; }
        IDapperRepository<Patient> PatientRepo { get; }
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
        IDapperRepository<User> UserRepo { get; }
        IDapperRepository<Role> RoleRepo { get; }
        IDapperRepository<Report> ReportRepo { get; }
        IDapperRepository<Institution> InstitutionRepo { get; }
        IDapperRepository<InstitutionDevice> InstitutionDeviceRepo { get; }
        IDapperRepository<InstitutionUser> InstitutionUserRepo { get; }
        IDapperRepository<LicDevice> LicDeviceRepo { get; }
        IDapperRepository<DatabaseConfig> DatabaseConfigRepo { get; }        
    }
}
