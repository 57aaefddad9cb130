// Stand-in for the MicroOrm.Dapper.Repositories package (not served): what DapperRepository asks of
// its SQL generator.
using System;
using System.Linq.Expressions;

namespace MicroOrm.Dapper.Repositories.SqlGenerator
{
    /// <summary>
    /// Declares the table, column metadata and SQL-building members that DapperRepository relies
    /// on, each builder returning a SqlQuery.
    /// </summary>
    public interface ISqlGenerator<TEntity> where TEntity : class
    {
        string TableName { get; }

        ESqlConnector SqlConnector { get; }

        SqlPropertyMetadata[] KeySqlProperties { get; }

        SqlPropertyMetadata[] SqlProperties { get; }

        SqlPropertyMetadata IdentitySqlProperty { get; }

        bool IsIdentity { get; }

        SqlQuery GetSelectFirst(Expression<Func<TEntity, bool>> predicate, params Expression<Func<TEntity, object>>[] includes);

        SqlQuery GetSelectAll(Expression<Func<TEntity, bool>> predicate, params Expression<Func<TEntity, object>>[] includes);

        SqlQuery GetSelectById(object id, params Expression<Func<TEntity, object>>[] includes);

        SqlQuery GetInsert(TEntity entity);

        SqlQuery GetUpdate(TEntity entity);

        SqlQuery GetUpdate(Expression<Func<TEntity, bool>> predicate, TEntity entity);

        SqlQuery GetDelete(TEntity entity);

        SqlQuery GetDelete(Expression<Func<TEntity, bool>> predicate);
    }
}
