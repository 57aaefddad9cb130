/*
 * Base for services, holding a logger and database access and forwarding error and debug messages
 * to that logger.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.DS.Dtos;
using MicroOrm.Dapper.Repositories.DbContext;
using System;
using Telvevan.FibroViewLite.DS.Repository;

namespace Telvevan.FibroViewLite.DS.Services
{
    public class BaseService
    {
        protected ILogger logger;

        protected IServiceContainer serviceContainer;

        protected IDbContext dbContext;

        protected IDataContextProvider dbProvider;

        /// <summary>
        /// Sets only logger and dbProvider; dbContext and serviceContainer stay null, so a subclass
        /// built this way must reach data through the provider.
        /// </summary>
        public BaseService(ILogger logger,IDataContextProvider dbProvider)
        {
            this.logger = logger;
            this.dbProvider = dbProvider;
        }

        /// <summary>
        /// Resolves the logger, the provider and the context from the container, one after another.
        /// </summary>
        public BaseService(IServiceContainer serviceContainer)
        {
            this.serviceContainer = serviceContainer;
            logger = serviceContainer.Resolve<ILogger>();
            dbProvider = serviceContainer.Resolve<IDataContextProvider>();
            dbContext = serviceContainer.Resolve<IDbContext>();
        }

        /// <summary>
        /// Leaves dbProvider and serviceContainer null.
        /// </summary>
        public BaseService(ILogger logger, IDbContext dbContext)
        {
            this.logger = logger;
            this.dbContext = dbContext;
        }

        /// <summary>
        /// 日志记录
        /// </summary>
        /// <param name="ex"></param>
        public void LogError(Exception ex)
        {
            logger.Error(ex);
        }

        protected void Debug(string message)
        {
            logger.Debug(message);
        }
    }
}
