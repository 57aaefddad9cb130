/*
 * Declares asynchronous access to entities of type T: a query by expression predicate, and a batch
 * update that returns a flag.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Telvevan.Core.Data
{
    public interface IDataContext<T>
    {
        Task<IEnumerable<T>> Query(Expression<Func<T, bool>> predicate);

        Task<bool> UpdateAsync(IEnumerable<T> entities);
    }
}
