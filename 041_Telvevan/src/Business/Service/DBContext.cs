/*
 * Implements IDbContext on top of an IDBProvider. Every repository property builds a fresh
 * MicroOrm DapperRepository for one entity type, giving it the result of
 * _connProvider.CreateConnection() and the MySQL SQL dialect; nothing is cached between reads.
 * BeginTransaction is the only member that opens a connection itself, and it returns a transaction
 * whose connection the caller must dispose. Work inside such a transaction has to go through
 * transaction.Connection, because a repository taken from a property sits on the connection from a
 * separate CreateConnection call and does not join the transaction.
 */
using MicroOrm.Dapper.Repositories;
using MicroOrm.Dapper.Repositories.DbContext;
using System.Data;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Business.Service;
using Telvevan.Core.Data.PPEModel;

namespace Telvevan.Business.Service
{
    public class DbContext : IDbContext
    {
        /// <summary>
        /// Sole dependency. Every property and BeginTransaction call CreateConnection on it, so it
        /// must stay usable for as long as this DbContext is in use.
        /// </summary>
        IDBProvider _connProvider;
        IDapperRepository<Patient> _patientRepo;
        /// <summary>
        /// Stores the provider only; no connection is requested until a property or
        /// BeginTransaction is used.
        /// </summary>
        public DbContext(IDBProvider connProvider)
        {
            _connProvider = connProvider;
        }


        /// <summary>
        /// Each get builds a new repository, so reading the property twice yields two repositories
        /// and two CreateConnection results. Keep one in a local variable when several calls should
        /// share it. The property name is spelled as in IDbContext, so renaming it means changing
        /// both places together.
        /// </summary>
        public IDapperRepository<DataManagementview> DataMagementInfoRepo
        {
            get
            {
                return new DapperRepository<DataManagementview>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }

         /// <summary>
         /// ESqlConnector.MySQL makes the library generate MySQL syntax for this repository's CRUD
         /// calls. Every property here passes the same value, so targeting another database means
         /// changing each one.
         /// </summary>
         public IDapperRepository<PPEExam> PPEExamRepo
        {
            get
            {
                return new DapperRepository<PPEExam>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }

        public IDapperRepository<RealtimePPEKeyPayload> RealtimePPEKeyPayloadRepo
        {
            get
            {
                return new DapperRepository<RealtimePPEKeyPayload>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }

        public IDapperRepository<RealtimePPEKey> RealtimePPEKeyRepo
        {
            get
            {
                return new DapperRepository<RealtimePPEKey>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }

        public IDapperRepository<DeviceProperty> DevicePropertyRepo
        {
            get
            {
                return new DapperRepository<DeviceProperty>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }

        public IDapperRepository<BatchProcessDataView> BatchProcessViewDataRepo
        {
            get
            {
                return new DapperRepository<BatchProcessDataView>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }

        public IDapperRepository<TaskEditInfo> TaskEditInfoRepo
        {
            get
            {
                return new DapperRepository<TaskEditInfo>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }

        public IDapperRepository<Exam> ExamRepo
        {
            get
            {
                return new DapperRepository<Exam>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }

        public IDapperRepository<Patient> PatientRepo
        {
            get
            {
                return new DapperRepository<Patient>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }
        public IDapperRepository<ScoreIllustrate> ScoreIllustrateRepo
        {
            get
            {
                return new DapperRepository<ScoreIllustrate>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }

        public IDapperRepository<ScoreCalculation> ScoreCalculationRepo
        {
            get
            {
                return new DapperRepository<ScoreCalculation>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }

        public IDapperRepository<ScoreMedicalIndexIllustrate> ScoreMedicalIndexIllustrateRepo
        {
            get
            {
                return new DapperRepository<ScoreMedicalIndexIllustrate>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }
        public IDapperRepository<ScoreMedicalIndexValue> ScoreMedicalIndexValueRepo
        {
            get
            {
                return new DapperRepository<ScoreMedicalIndexValue>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }

        /// <summary>
        /// UserService.GetUserByAccount takes this repository's Connection to run its own IN query
        /// over the institutions table, bypassing the repository's generated SQL.
        /// </summary>
        public IDapperRepository<Institution> InstitutionRepo
        {
            get
            {
                return new DapperRepository<Institution>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }
        public IDapperRepository<InstitutionDevice> InstitutionDeviceRepo
        {
            get
            {
                return new DapperRepository<InstitutionDevice>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }
        public IDapperRepository<InstitutionUser> InstitutionUserRepo
        {
            get
            {
                return new DapperRepository<InstitutionUser>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }
        public IDapperRepository<LicDevice> LicDeviceRepo
        {
            get
            {
                return new DapperRepository<LicDevice>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }

        public IDapperRepository<ClinicalStudy> StudyRepo
        {
            get
            {
                return new DapperRepository<ClinicalStudy>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }
        public IDapperRepository<Subject> SubjectRepo
        {
            get
            {
                return new DapperRepository<Subject>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }
        public IDapperRepository<ChannelInstance> ChannelRepo
        {
            get
            {
                return new DapperRepository<ChannelInstance>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }

        public IDapperRepository<InBoundSetting> InBoundRepo
        {
            get
            {
                return new DapperRepository<InBoundSetting>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }
        public IDapperRepository<OutBoundSetting> OutBoundRepo
        {
            get
            {
                return new DapperRepository<OutBoundSetting>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }
        public IDapperRepository<ChannelLog> ChannelLogRepo
        {
            get
            {
                return new DapperRepository<ChannelLog>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }
        public IDapperRepository<ChannelMessage> ChannelMessageRepo
        {
            get
            {
                return new DapperRepository<ChannelMessage>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }
        /// <summary>
        /// UserService mostly uses only this repository's Connection. ExistUser disposes that
        /// connection in a using block; this reaches no other caller, because each read of the
        /// property builds its own repository.
        /// </summary>
        public IDapperRepository<User> UserRepo
        {
            get
            {
                return new DapperRepository<User>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }

        public IDapperRepository<Role> RoleRepo
        {
            get
            {
                return new DapperRepository<Role>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }
        /// <summary>
        /// Written as Core.Data.Report, which resolves against the enclosing Telvevan namespace to
        /// the Telvevan.Core.Data model type, the same way IDbContext declares it.
        /// </summary>
        public IDapperRepository<Core.Data.Report> ReportRepo
        {
            get
            {
                return new DapperRepository<Core.Data.Report>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }
        public IDapperRepository<DatabaseConfig> DatabaseConfigRepo
        {
            get
            {
                return new DapperRepository<DatabaseConfig>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }
        /// <summary>
        /// Dictionary is the non-generic model type; System.Collections.Generic is not imported in
        /// this file.
        /// </summary>
        public IDapperRepository<Dictionary> DictionaryRepo
        {
            get
            {
                return new DapperRepository<Dictionary>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }
        public IDapperRepository<DictionaryItem> DictionaryItemRepo
        {
            get
            {
                return new DapperRepository<DictionaryItem>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }

        public IDapperRepository<InstitutionImage> InstitutionImageRepo
        {
            get
            {
                return new DapperRepository<InstitutionImage>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }

        /// <summary>
        /// Unlike the other properties, this name has no Repo suffix, matching the IDbContext
        /// member it implements.
        /// </summary>
        public IDapperRepository<ExamElasticimage> ExamElasticimage
        {
            get
            {
                return new DapperRepository<ExamElasticimage>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }
        public IDapperRepository<ExamSign> ExamSignRepo
        {
            get
            {
                return new DapperRepository<ExamSign>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }

        public IDapperRepository<ConfigParameters> ConfigParametersRepo
        {
            get
            {
                return new DapperRepository<ConfigParameters>(_connProvider.CreateConnection(), MicroOrm.Dapper.Repositories.SqlGenerator.ESqlConnector.MySQL);
            }
        }
        /// <summary>
        /// Ownership of the connection passes to the caller through transaction.Connection, since
        /// nothing here disposes it. UserService.EditAsync, for example, disposes both the
        /// transaction and the connection in its finally block.
        /// </summary>
        public IDbTransaction BeginTransaction(IsolationLevel? il = null)
        {
            var conn = _connProvider.CreateConnection();
            // The connection must be open before ADO.NET BeginTransaction can be called on it.
            conn.Open();
            // A null il, the default, gives ReadCommitted; any other value is passed through as
            // is. For example, BeginTransaction(IsolationLevel.Serializable) starts a serializable
            // transaction.
            if (il == null)
                return conn.BeginTransaction(IsolationLevel.ReadCommitted);
            return conn.BeginTransaction(il.Value);
        }
    }
}
