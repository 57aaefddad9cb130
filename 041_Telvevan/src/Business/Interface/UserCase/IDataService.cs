/*
 * Generic asynchronous CRUD contract over a model type T, with records keyed by string ids. It
 * adds expression-based querying, and its bulk reads take a withDetails flag that defaults to
 * false.
 */
using Telvevan.Core;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Telvevan.Business.Interface.UserCase
{
    public interface IDataService<T>
    {
        Task<T> Create(T model);
        Task<bool> Delete(string id);
        Task<bool> DeleteModel(ExtendMessageData<T> model);
        Task<IEnumerable<T>> GetAll(bool withDetails = false);
        Task<T> GetById(string id);
        Task<IEnumerable<T>> GetByIds(IEnumerable<string> ids);
        Task<IEnumerable<T>> Query(Expression<System.Func<T, bool>> query, bool withDetails = false);
        Task<bool> Update(T model);
    }


}
