/*
 * Declares storage of T that can be queried by a predicate expression, fetched by string ID, or
 * saved.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Telvevan.Core
{
    public interface IRepository<T>
    {
        Task<IEnumerable<T>> Query(Expression<Func<T, bool>> queryExp);

        Task<T> Get(string id);

        Task Set(T item);

    }
}
