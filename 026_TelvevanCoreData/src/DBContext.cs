/*
 * Abstract base that implements IDataContext<T> by leaving predicate queries and bulk updates of T
 * to each subclass.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Telvevan.Core.Data
{
    public abstract class DBContext<T>
        : IDataContext<T>
    {
        public abstract Task<IEnumerable<T>> Query(Expression<Func<T, bool>> predicate);


        #region SAVE Operations
        public abstract Task<bool> UpdateAsync(IEnumerable<T> entities);
        #endregion
    }
}
