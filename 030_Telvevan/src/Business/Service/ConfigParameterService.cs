/*
 * Reads, updates and deletes configuration parameter rows through the ConfigParametersRepo of an
 * IDbContext resolved from the service container, logging each call and handing back the
 * repository's task without awaiting it.
 */
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Telvevan.Business.Interface.UserCase.Interface;
using Telvevan.Core;
using Telvevan.Core.Data;
using MicroOrm.Dapper.Repositories.Extensions;

namespace Telvevan.Business.Service
{
    public class ConfigParameterService : IConfigParameterService
    {
        protected IServiceContainer _container;
        protected IDbContext _dbContext;
        protected ILogger _log;

        public ConfigParameterService(IServiceContainer container)
        {
            _container = container;
            _dbContext = _container.Resolve<IDbContext>();
            _log = container.Resolve<ILogger>();
        }

        // 获取所有ConfigParameter
        public Task<IEnumerable<ConfigParameters>> GetAllConfigParameters()
        {
            _log.Info("Getting all config parameters");
            // The cast picks the repository overload that takes a transaction, and null runs the
            // read without one.
            return _dbContext.ConfigParametersRepo.FindAllAsync((IDbTransaction)null);
        }

        // 根据Key获取ConfigParameter
        public Task<ConfigParameters> GetConfigParameterByKey(string paramKey)
        {
            _log.Info($"Getting config parameter with key: {paramKey}");
            return _dbContext.ConfigParametersRepo.FindAsync(x => x.KeyName == paramKey);
        }

        // 删除ConfigParameter
        public Task<bool> DeleteConfigParameter(string paramKey)
        {
            _log.Info($"Deleting config parameter with key: {paramKey}");
            // Only KeyName is set on the entity passed in, so the delete depends on how the
            // repository identifies the row from that one field.
            return _dbContext.ConfigParametersRepo.DeleteAsync(new ConfigParameters(){KeyName = paramKey});
        }

        // 更新ConfigParameter
        public Task<bool> UpdateConfigParameter(ConfigParameters configParameter)
        {
            // A null configParameter throws here, before the repository is reached.
            _log.Info($"Updating config parameter with key: {configParameter.KeyName}");
            return _dbContext.ConfigParametersRepo.UpdateAsync(configParameter);
        }
    }
}
