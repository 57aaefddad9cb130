// Stand-in for the MicroOrm.Dapper.Repositories package (not served): IDapperRepository<TEntity> and
// DapperRepository<TEntity>, the repository over one connection: Find/FindAll(Async) by a lambda
// predicate with up to three [LeftJoin] includes (a collection property gathers its rows, rows of
// the same entity key are merged), FindByIdAsync, and Insert/Update/DeleteAsync of an entity or by a
// predicate. SQL comes from the SqlGenerator; Dapper runs it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Dapper;
using MicroOrm.Dapper.Repositories.SqlGenerator;

namespace MicroOrm.Dapper.Repositories
{
    /// <summary>
    /// Each method asks SqlGenerator for a SqlQuery and passes its text and Param to Dapper on
    /// Connection, together with the optional transaction. Write methods return true when Dapper
    /// reports more than zero affected rows. The joined finds build a JoinMapper from the same
    /// includes used for the SQL, so its Types and SplitOn match the selected columns. They then
    /// discard Dapper's returned sequence and return the mapper's list instead, which holds each
    /// keyed entity once, in first-seen order. InsertAsync on an entity with an identity returns
    /// false when the read-back id is not positive. Otherwise it converts the id to the property's
    /// type, unwrapping Nullable, and stores it on the instance.
    /// </summary>
    public interface IDapperRepository<TEntity> where TEntity : class
    {
        IDbConnection Connection { get; }

        ISqlGenerator<TEntity> SqlGenerator { get; }

        TEntity Find(Expression<Func<TEntity, bool>> predicate, IDbTransaction transaction = null);

        Task<TEntity> FindAsync(Expression<Func<TEntity, bool>> predicate, IDbTransaction transaction = null);

        IEnumerable<TEntity> FindAll<TChild1>(Expression<Func<TEntity, bool>> predicate, Expression<Func<TEntity, object>> tChild1, IDbTransaction transaction = null);

        Task<IEnumerable<TEntity>> FindAllAsync(IDbTransaction transaction = null);

        Task<IEnumerable<TEntity>> FindAllAsync(Expression<Func<TEntity, bool>> predicate, IDbTransaction transaction = null);

        Task<IEnumerable<TEntity>> FindAllAsync<TChild1>(Expression<Func<TEntity, bool>> predicate, Expression<Func<TEntity, object>> tChild1, IDbTransaction transaction = null);

        Task<IEnumerable<TEntity>> FindAllAsync<TChild1, TChild2>(Expression<Func<TEntity, bool>> predicate, Expression<Func<TEntity, object>> tChild1,
            Expression<Func<TEntity, object>> tChild2, IDbTransaction transaction = null);

        Task<IEnumerable<TEntity>> FindAllAsync<TChild1, TChild2, TChild3>(Expression<Func<TEntity, bool>> predicate, Expression<Func<TEntity, object>> tChild1,
            Expression<Func<TEntity, object>> tChild2, Expression<Func<TEntity, object>> tChild3, IDbTransaction transaction = null);

        Task<TEntity> FindByIdAsync(object id, IDbTransaction transaction = null);

        Task<bool> InsertAsync(TEntity instance, IDbTransaction transaction = null);

        Task<bool> UpdateAsync(TEntity instance, IDbTransaction transaction = null);

        Task<bool> UpdateAsync(Expression<Func<TEntity, bool>> predicate, TEntity instance, IDbTransaction transaction = null);

        Task<bool> DeleteAsync(TEntity instance, IDbTransaction transaction = null);

        Task<bool> DeleteAsync(Expression<Func<TEntity, bool>> predicate, IDbTransaction transaction = null);
    }

    public class DapperRepository<TEntity> : IDapperRepository<TEntity> where TEntity : class
    {
        public DapperRepository(IDbConnection connection, ESqlConnector sqlConnector)
            : this(connection, new SqlGenerator<TEntity>(sqlConnector))
        {
        }

        public DapperRepository(IDbConnection connection, ISqlGenerator<TEntity> sqlGenerator)
        {
            Connection = connection;
            SqlGenerator = sqlGenerator;
        }

        public IDbConnection Connection { get; }

        public ISqlGenerator<TEntity> SqlGenerator { get; }

        public virtual TEntity Find(Expression<Func<TEntity, bool>> predicate, IDbTransaction transaction = null)
        {
            var query = SqlGenerator.GetSelectFirst(predicate);
            return Connection.Query<TEntity>(query.GetSql(), query.Param, transaction).FirstOrDefault();
        }

        public virtual async Task<TEntity> FindAsync(Expression<Func<TEntity, bool>> predicate, IDbTransaction transaction = null)
        {
            var query = SqlGenerator.GetSelectFirst(predicate);
            return (await Connection.QueryAsync<TEntity>(query.GetSql(), query.Param, transaction).ConfigureAwait(false)).FirstOrDefault();
        }

        public virtual IEnumerable<TEntity> FindAll<TChild1>(Expression<Func<TEntity, bool>> predicate, Expression<Func<TEntity, object>> tChild1, IDbTransaction transaction = null)
        {
            var join = new JoinMapper(new[] { tChild1 }, SqlGenerator);
            var query = SqlGenerator.GetSelectAll(predicate, tChild1);
            Connection.Query(query.GetSql(), join.Types, join.Map, query.Param, transaction, splitOn: join.SplitOn);
            return join.Result;
        }

        public virtual Task<IEnumerable<TEntity>> FindAllAsync(IDbTransaction transaction = null)
        {
            return FindAllAsync(null, transaction);
        }

        public virtual Task<IEnumerable<TEntity>> FindAllAsync(Expression<Func<TEntity, bool>> predicate, IDbTransaction transaction = null)
        {
            var query = SqlGenerator.GetSelectAll(predicate);
            return Connection.QueryAsync<TEntity>(query.GetSql(), query.Param, transaction);
        }

        public virtual Task<IEnumerable<TEntity>> FindAllAsync<TChild1>(Expression<Func<TEntity, bool>> predicate, Expression<Func<TEntity, object>> tChild1, IDbTransaction transaction = null)
        {
            return FindAllJoinedAsync(predicate, transaction, tChild1);
        }

        public virtual Task<IEnumerable<TEntity>> FindAllAsync<TChild1, TChild2>(Expression<Func<TEntity, bool>> predicate, Expression<Func<TEntity, object>> tChild1,
            Expression<Func<TEntity, object>> tChild2, IDbTransaction transaction = null)
        {
            return FindAllJoinedAsync(predicate, transaction, tChild1, tChild2);
        }

        public virtual Task<IEnumerable<TEntity>> FindAllAsync<TChild1, TChild2, TChild3>(Expression<Func<TEntity, bool>> predicate, Expression<Func<TEntity, object>> tChild1,
            Expression<Func<TEntity, object>> tChild2, Expression<Func<TEntity, object>> tChild3, IDbTransaction transaction = null)
        {
            return FindAllJoinedAsync(predicate, transaction, tChild1, tChild2, tChild3);
        }

        private async Task<IEnumerable<TEntity>> FindAllJoinedAsync(Expression<Func<TEntity, bool>> predicate, IDbTransaction transaction, params Expression<Func<TEntity, object>>[] includes)
        {
            var join = new JoinMapper(includes, SqlGenerator);
            var query = SqlGenerator.GetSelectAll(predicate, includes);
            await Connection.QueryAsync(query.GetSql(), join.Types, join.Map, query.Param, transaction, splitOn: join.SplitOn).ConfigureAwait(false);
            return join.Result;
        }

        public virtual async Task<TEntity> FindByIdAsync(object id, IDbTransaction transaction = null)
        {
            var query = SqlGenerator.GetSelectById(id);
            return (await Connection.QueryAsync<TEntity>(query.GetSql(), query.Param, transaction).ConfigureAwait(false)).FirstOrDefault();
        }

        public virtual async Task<bool> InsertAsync(TEntity instance, IDbTransaction transaction = null)
        {
            var query = SqlGenerator.GetInsert(instance);
            if (!SqlGenerator.IsIdentity)
                return await Connection.ExecuteAsync(query.GetSql(), query.Param, transaction).ConfigureAwait(false) > 0;

            var newId = (await Connection.QueryAsync<long>(query.GetSql(), query.Param, transaction).ConfigureAwait(false)).FirstOrDefault();
            if (newId <= 0)
                return false;
            var property = SqlGenerator.IdentitySqlProperty.PropertyInfo;
            property.SetValue(instance, Convert.ChangeType(newId, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType));
            return true;
        }

        public virtual async Task<bool> UpdateAsync(TEntity instance, IDbTransaction transaction = null)
        {
            var query = SqlGenerator.GetUpdate(instance);
            return await Connection.ExecuteAsync(query.GetSql(), query.Param, transaction).ConfigureAwait(false) > 0;
        }

        public virtual async Task<bool> UpdateAsync(Expression<Func<TEntity, bool>> predicate, TEntity instance, IDbTransaction transaction = null)
        {
            var query = SqlGenerator.GetUpdate(predicate, instance);
            return await Connection.ExecuteAsync(query.GetSql(), query.Param, transaction).ConfigureAwait(false) > 0;
        }

        public virtual async Task<bool> DeleteAsync(TEntity instance, IDbTransaction transaction = null)
        {
            var query = SqlGenerator.GetDelete(instance);
            return await Connection.ExecuteAsync(query.GetSql(), query.Param, transaction).ConfigureAwait(false) > 0;
        }

        public virtual async Task<bool> DeleteAsync(Expression<Func<TEntity, bool>> predicate, IDbTransaction transaction = null)
        {
            var query = SqlGenerator.GetDelete(predicate);
            return await Connection.ExecuteAsync(query.GetSql(), query.Param, transaction).ConfigureAwait(false) > 0;
        }

        /// <summary>
        /// Puts joined rows together: each row holds the entity, then per include a split column
        /// (null when the join found nothing) and the child's columns.
        /// </summary>
        private sealed class JoinMapper
        {
            private readonly SqlGenerator<TEntity>.IncludeInfo[] _includes;
            private readonly SqlPropertyMetadata[] _keys;
            private readonly SqlPropertyMetadata[][] _childKeys;
            private readonly Dictionary<string, TEntity> _byKey = new Dictionary<string, TEntity>();
            private readonly List<TEntity> _result = new List<TEntity>();

            public JoinMapper(Expression<Func<TEntity, object>>[] includes, ISqlGenerator<TEntity> generator)
            {
                _includes = includes.Select(SqlGenerator<TEntity>.IncludeInfo.Get).ToArray();
                _keys = generator.KeySqlProperties;
                _childKeys = _includes.Select(i => SqlGenerator<TEntity>.GetSqlProperties(i.ChildType)
                    .Where(p => p.PropertyInfo.GetCustomAttributes(true).Any(a => a.GetType().Name == "KeyAttribute" || a.GetType().Name == "ExplicitKeyAttribute"))
                    .ToArray()).ToArray();
                Types = new[] { typeof(TEntity) }.Concat(_includes.Select(i => i.ChildType)).ToArray();
                SplitOn = string.Join(",", _includes.Select((_, i) => SqlGenerator<TEntity>.SplitColumn(i + 1)));
            }

            public Type[] Types { get; }

            public string SplitOn { get; }

            public IEnumerable<TEntity> Result => _result;

            private static string KeyOf(object item, SqlPropertyMetadata[] keys)
            {
                return string.Join("\u0001", keys.Select(k => Convert.ToString(k.PropertyInfo.GetValue(item), System.Globalization.CultureInfo.InvariantCulture)));
            }

            private static bool IsDefault(object value)
            {
                return value == null || (value.GetType().IsValueType && value.Equals(Activator.CreateInstance(value.GetType())));
            }

            public TEntity Map(object[] row)
            {
                var entity = (TEntity)row[0];
                if (_keys.Length > 0)
                {
                    var key = KeyOf(entity, _keys);
                    if (_byKey.TryGetValue(key, out var known))
                        entity = known;
                    else
                        _result.Add(_byKey[key] = entity);
                }
                else
                {
                    _result.Add(entity);
                }

                for (int i = 0; i < _includes.Length; i++)
                {
                    var include = _includes[i];
                    var child = row[i + 1];
                    // An empty LEFT JOIN still gives a child of default values: one without its key is no row.
                    if (child != null && _childKeys[i].Length > 0 && _childKeys[i].All(k => IsDefault(k.PropertyInfo.GetValue(child))))
                        child = null;
                    if (!include.IsCollection)
                    {
                        if (child != null)
                            include.Property.SetValue(entity, child);
                        continue;
                    }
                    // A collection property (List<T>) gathers the rows of its include.
                    var list = include.Property.GetValue(entity) as IList;
                    if (list == null)
                    {
                        list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(include.ChildType));
                        include.Property.SetValue(entity, list);
                    }
                    var childKeys = _childKeys[i];
                    if (child != null && !(childKeys.Length > 0 && list.Cast<object>().Any(c => KeyOf(c, childKeys) == KeyOf(child, childKeys))))
                        list.Add(child);
                }
                return entity;
            }
        }
    }
}
