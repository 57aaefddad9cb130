using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Licensing;
using Telvevan.FibroViewLite.ViewModels;

namespace Telvevan.FibroViewLite.Service
{
    /// <summary>
    /// The server's set-up wizard: which database the server uses (connect_config.sqlite
    /// database_config), the pending SQLite to MySQL migration (migratedata_config), and the audit
    /// log of these steps.
    /// </summary>
    public interface ISystemConfigService
    {
        Task CreateAuditLog(AuditLog auditLog);

        Task<bool> TestDataSource(DataSourceRequesViewModel model);

        Task<KeyValue<bool, string>> InitDataSource(DataSourceRequesViewModel model, AuditLog auditLog, LicenseValidationResult licResult);

        Task<bool> IsMigrateData();

        Task<KeyValue<bool, string>> GetMySqlConnIsFail();

        Task<KeyValue<bool, string>> ResetInit(AuditLog auditLog);

        Task<KeyValue<bool, string>> ResetMigrateData(AuditLog auditLog);
    }

    /// <summary>
    /// Who wrote a database_config row: the set-up wizard, or the host's migration job.
    /// </summary>
    public enum DatabseConfigCreateTypeEnum
    {
        Init,
        Host
    }
}
