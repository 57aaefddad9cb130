/*
 * Abstract data context over T: derived classes supply predicate-based queries and batch updates.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.Core.Data
{
    public abstract class DBContext<T> : IDataContext<T>
    {
        public abstract Task<IEnumerable<T>> Query(System.Linq.Expressions.Expression<Func<T, bool>> predicate);
        public abstract Task<bool> UpdateAsync(IEnumerable<T> entities);
    }
}
