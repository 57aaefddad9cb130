using EmitMapper;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Configuration;
using Telvevan.FibroViewLite.DS.DbContexts;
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

        public BaseService(ILogger logger,IDataContextProvider dbProvider)
        {
            this.logger = logger;
            this.dbProvider = dbProvider;
        }

        public BaseService(IServiceContainer serviceContainer)
        {
            this.serviceContainer = serviceContainer;
            logger = serviceContainer.Resolve<ILogger>();
            dbProvider = serviceContainer.Resolve<IDataContextProvider>();
            dbContext = serviceContainer.Resolve<IDbContext>();
        }

        public BaseService(ILogger logger, IDbContext dbContext)
        {
            this.logger = logger;
            this.dbContext = dbContext;
        }

        /// <summary>
        /// 映射
        /// </summary>
        /// <typeparam name="TFrom"></typeparam>
        /// <typeparam name="TTo"></typeparam>
        /// <param name="model"></param>
        /// <returns></returns>
        protected TTo Mapping<TFrom, TTo>(TFrom model)
        {
            var mapper = ObjectMapperManager.DefaultInstance.GetMapper<TFrom, TTo>();
            return mapper.Map(model);
        }

        protected TTo Mapping<TFrom, TTo>(TFrom model, IMappingConfigurator mappingConfigurator)
        {
            var mapper = ObjectMapperManager.DefaultInstance.GetMapper<TFrom, TTo>(mappingConfigurator);
            return mapper.Map(model);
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
