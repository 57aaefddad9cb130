/*
 * Declares a generic asynchronous data contract with string ids: create, update, delete by id or
 * by wrapped model, and reads by id, id list, all, or a LINQ expression. withDetails defaults to
 * false.
 */
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using Telvevan.Core;

namespace Telvevan.FibroViewLite.Client
{
    /// <summary>
    /// 业务模块之间通用数据服务接口
    /// </summary>
    public interface IDataService<T>
    {
        Task<T> Create(T model);

        Task<bool> Delete(string id);

        Task<bool> DeleteModel(ExtendMessageData<T> model);

        Task<IEnumerable<T>> GetAll(bool withDetails = false);

        Task<T> GetById(string id);
        
        Task<IEnumerable<T>> GetByIds(IEnumerable<string> ids);

        Task<IEnumerable<T>> Query(Expression<Func<T, bool>> query, bool withDetails = false);

        Task<bool> Update(T model);
    }
}
