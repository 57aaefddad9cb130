// Stand-in for the Dapper.Contrib package (not served): Get, GetAsync, GetAllAsync, InsertAsync,
// UpdateAsync and DeleteAsync on a connection, with Dapper.Contrib's rules: the table is [Table]'s
// name (else the class name + "s"); keys are [Key] properties (else a property named Id) and
// [ExplicitKey] ones; every public property is a column except [Computed] and [Write(false)] ones;
// Insert leaves [Key] columns to the database and returns the new identity (a list: the row count);
// Update and Delete find the row by its keys. SQL is written for SQLite on a SQLiteConnection and for
// MySQL otherwise.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Dapper.Contrib.Extensions
{
    public static class SqlMapperExtensions
    {
        private sealed class EntityInfo
        {
            public string TableName;
            public List<PropertyInfo> Properties;
            public List<PropertyInfo> Keys;
            public List<PropertyInfo> ExplicitKeys;
            public List<PropertyInfo> Computed;
        }

        private static readonly ConcurrentDictionary<Type, EntityInfo> Entities = new ConcurrentDictionary<Type, EntityInfo>();

        private static EntityInfo GetEntity(Type type)
        {
            return Entities.GetOrAdd(type, t =>
            {
                var properties = t.GetProperties().Where(p => p.GetCustomAttribute<WriteAttribute>(true)?.Write ?? true).ToList();
                var keys = properties.Where(p => p.IsDefined(typeof(KeyAttribute), true)).ToList();
                var explicitKeys = properties.Where(p => p.IsDefined(typeof(ExplicitKeyAttribute), true)).ToList();
                if (keys.Count == 0)
                {
                    var id = properties.FirstOrDefault(p => string.Equals(p.Name, "id", StringComparison.CurrentCultureIgnoreCase));
                    if (id != null && !id.IsDefined(typeof(ExplicitKeyAttribute), true))
                        keys.Add(id);
                }
                return new EntityInfo
                {
                    TableName = GetTableName(t),
                    Properties = properties,
                    Keys = keys,
                    ExplicitKeys = explicitKeys,
                    Computed = properties.Where(p => p.IsDefined(typeof(ComputedAttribute), true)).ToList(),
                };
            });
        }

        private static string GetTableName(Type type)
        {
            var own = type.GetCustomAttribute<TableAttribute>(false)?.Name;
            if (own != null)
                return own;
            // Like Dapper.Contrib, any attribute called TableAttribute with a Name names the table.
            var other = type.GetCustomAttributes(false).FirstOrDefault(a => a.GetType().Name == "TableAttribute");
            var name = other?.GetType().GetProperty("Name")?.GetValue(other) as string;
            if (name != null)
                return name;
            name = type.Name + "s";
            if (type.IsInterface && name.StartsWith("I"))
                name = name.Substring(1);
            return name;
        }

        /// <summary>The entity type of T, and whether T is a collection of entities.</summary>
        private static Type GetEntityType(Type type, out bool isList)
        {
            isList = false;
            if (type.IsArray)
            {
                isList = true;
                return type.GetElementType();
            }
            if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(IEnumerable<>)
                || type.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))))
            {
                isList = true;
                return type.GetGenericArguments()[0];
            }
            return type;
        }

        /// <summary>
        /// Any connection not named SQLiteConnection gets MySQL syntax here; Dapper.Contrib chooses
        /// its SQL by connection type and falls back to SQL Server.
        /// </summary>
        private static bool IsSQLite(IDbConnection connection) =>
            connection.GetType().Name.Equals("SQLiteConnection", StringComparison.OrdinalIgnoreCase);

        private static string Column(IDbConnection connection, string name) =>
            IsSQLite(connection) ? "\"" + name + "\"" : "`" + name + "`";

        private static string ColumnEqualsValue(IDbConnection connection, PropertyInfo property) =>
            Column(connection, property.Name) + " = @" + property.Name;

        private static PropertyInfo GetSingleKey(EntityInfo entity, string method)
        {
            var keys = entity.Keys.Concat(entity.ExplicitKeys).ToList();
            if (keys.Count > 1)
                throw new DataException($"{method}<T> only supports an entity with a single [Key] or [ExplicitKey] property");
            if (keys.Count == 0)
                throw new DataException($"{method}<T> only supports an entity with a [Key] or an [ExplicitKey] property");
            return keys[0];
        }

        private static List<PropertyInfo> GetWhereKeys(EntityInfo entity)
        {
            var keys = entity.Keys.Concat(entity.ExplicitKeys).ToList();
            if (keys.Count == 0)
                throw new ArgumentException("Entity must have at least one [Key] or [ExplicitKey] property");
            return keys;
        }

        private static string GetSql(EntityInfo entity, string method)
        {
            return $"select * from {entity.TableName} where {GetSingleKey(entity, method).Name} = @id";
        }

        public static T Get<T>(this IDbConnection connection, object id, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
        {
            var parameters = new DynamicParameters();
            parameters.Add("@id", id);
            // An interface T is queried as is here; Dapper.Contrib instead builds a proxy class
            // for it.
            return connection.Query<T>(GetSql(GetEntity(typeof(T)), nameof(Get)), parameters, transaction, commandTimeout: commandTimeout).FirstOrDefault();
        }

        public static async Task<T> GetAsync<T>(this IDbConnection connection, object id, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
        {
            var parameters = new DynamicParameters();
            parameters.Add("@id", id);
            return (await connection.QueryAsync<T>(GetSql(GetEntity(typeof(T)), nameof(Get)), parameters, transaction, commandTimeout).ConfigureAwait(false)).FirstOrDefault();
        }

        public static Task<IEnumerable<T>> GetAllAsync<T>(this IDbConnection connection, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
        {
            return connection.QueryAsync<T>($"select * from {GetEntity(typeof(T)).TableName}", null, transaction, commandTimeout);
        }

        public static async Task<int> InsertAsync<T>(this IDbConnection connection, T entityToInsert, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
        {
            var entity = GetEntity(GetEntityType(typeof(T), out bool isList));
            var columns = entity.Properties.Except(entity.Keys.Union(entity.Computed)).ToList();
            var sql = $"insert into {entity.TableName} ({string.Join(", ", columns.Select(p => Column(connection, p.Name)))}) " +
                      $"values ({string.Join(", ", columns.Select(p => "@" + p.Name))})";
            if (isList)
                return await connection.ExecuteAsync(sql, entityToInsert, transaction, commandTimeout).ConfigureAwait(false);

            // The identity is read on the same session as the insert, so a closed connection stays
            // open for both.
            bool wasClosed = connection.State == ConnectionState.Closed;
            if (wasClosed)
                connection.Open();
            try
            {
                await connection.ExecuteAsync(sql, entityToInsert, transaction, commandTimeout).ConfigureAwait(false);
                var identitySql = IsSQLite(connection) ? "select last_insert_rowid()" : "select LAST_INSERT_ID()";
                var id = await connection.ExecuteScalarAsync<object>(identitySql, null, transaction, commandTimeout).ConfigureAwait(false);
                if (id == null || id is DBNull)
                    return 0;
                if (entity.Keys.Count > 0)
                {
                    var key = entity.Keys[0];
                    var keyType = Nullable.GetUnderlyingType(key.PropertyType) ?? key.PropertyType;
                    key.SetValue(entityToInsert, Convert.ChangeType(id, keyType));
                }
                return Convert.ToInt32(id);
            }
            finally
            {
                if (wasClosed)
                    connection.Close();
            }
        }

        public static async Task<bool> UpdateAsync<T>(this IDbConnection connection, T entityToUpdate, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
        {
            var entity = GetEntity(GetEntityType(typeof(T), out _));
            var keys = GetWhereKeys(entity);
            var columns = entity.Properties.Except(keys.Union(entity.Computed)).ToList();
            var sql = $"update {entity.TableName} set {string.Join(", ", columns.Select(p => ColumnEqualsValue(connection, p)))} " +
                      $"where {string.Join(" and ", keys.Select(p => ColumnEqualsValue(connection, p)))}";
            var updated = await connection.ExecuteAsync(sql, entityToUpdate, transaction, commandTimeout).ConfigureAwait(false);
            return updated > 0;
        }

        public static async Task<bool> DeleteAsync<T>(this IDbConnection connection, T entityToDelete, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
        {
            if (entityToDelete == null)
                throw new ArgumentException("Cannot Delete null Object", nameof(entityToDelete));
            var entity = GetEntity(GetEntityType(typeof(T), out _));
            var keys = GetWhereKeys(entity);
            var sql = $"delete from {entity.TableName} where {string.Join(" and ", keys.Select(p => ColumnEqualsValue(connection, p)))}";
            var deleted = await connection.ExecuteAsync(sql, entityToDelete, transaction, commandTimeout).ConfigureAwait(false);
            return deleted > 0;
        }
    }
}
