// Stand-in for the MicroOrm.Dapper.Repositories package (not served): SQL for an entity class. The
// table is [Table]'s name (else the class name); columns are the writable properties of value type,
// string or byte[] without [NotMapped] or Dapper.Contrib's [Computed]; keys are [Key] properties
// (Dapper.Contrib's [Key] and [ExplicitKey] count too); an [Identity] property is left to the database on
// insert. Selects take a lambda predicate (see WhereBuilder) and [LeftJoin] includes.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using Dapper;
using MicroOrm.Dapper.Repositories.Attributes;
using MicroOrm.Dapper.Repositories.Attributes.Joins;
using MicroOrm.Dapper.Repositories.Config;
using MicroOrm.Dapper.Repositories.Extensions;

namespace MicroOrm.Dapper.Repositories.SqlGenerator
{
    public class SqlGenerator<TEntity> : ISqlGenerator<TEntity> where TEntity : class
    {
        /// <summary>The column alias that starts the columns of the n-th include (1-based).</summary>
        internal static string SplitColumn(int include) => "__split" + include;

        public SqlGenerator()
            : this(MicroOrmConfig.SqlProvider, MicroOrmConfig.UseQuotationMarks)
        {
        }

        public SqlGenerator(ESqlConnector sqlConnector, bool useQuotationMarks = false)
        {
            SqlConnector = sqlConnector;
            UseQuotationMarks = useQuotationMarks;
            TableName = GetTableName(typeof(TEntity));
            SqlProperties = GetSqlProperties(typeof(TEntity));
            KeySqlProperties = SqlProperties.Where(p => IsKey(p.PropertyInfo)).ToArray();
            IdentitySqlProperty = SqlProperties.FirstOrDefault(p => p.PropertyInfo.IsDefined(typeof(IdentityAttribute), true));
        }

        public ESqlConnector SqlConnector { get; }

        public bool UseQuotationMarks { get; }

        public string TableName { get; }

        public SqlPropertyMetadata[] KeySqlProperties { get; }

        public SqlPropertyMetadata[] SqlProperties { get; }

        public SqlPropertyMetadata IdentitySqlProperty { get; }

        public bool IsIdentity => IdentitySqlProperty != null;

        internal static string GetTableName(Type type)
        {
            var table = type.GetCustomAttribute<TableAttribute>();
            if (table != null)
                return string.IsNullOrEmpty(table.Schema) ? table.Name : table.Schema + "." + table.Name;
            // A [Table] of another package (Dapper.Contrib) names the table as well.
            var other = type.GetCustomAttributes(true).FirstOrDefault(a => a.GetType().Name == "TableAttribute");
            return other?.GetType().GetProperty("Name")?.GetValue(other) as string ?? type.Name;
        }

        internal static SqlPropertyMetadata[] GetSqlProperties(Type type)
        {
            return type.FindClassPrimitiveProperties()
                .Where(p => !p.IsDefined(typeof(NotMappedAttribute), true)
                    && !p.GetCustomAttributes(true).Any(a => a.GetType().Name == "ComputedAttribute"))
                .Select(p => new SqlPropertyMetadata(p))
                .ToArray();
        }

        private static bool IsKey(PropertyInfo property)
        {
            return property.GetCustomAttributes(true).Any(a => a.GetType().Name == "KeyAttribute" || a.GetType().Name == "ExplicitKeyAttribute");
        }

        protected string Quote(string name)
        {
            if (!UseQuotationMarks)
                return name;
            return SqlConnector == ESqlConnector.MySQL ? "`" + name + "`" : "\"" + name + "\"";
        }

        protected string QuoteTable(string name)
        {
            return string.Join(".", name.Split('.').Select(Quote));
        }

        internal string Column(SqlPropertyMetadata property) => QuoteTable(TableName) + "." + Quote(property.ColumnName);

        private string SelectColumns(string table, IEnumerable<SqlPropertyMetadata> properties)
        {
            return string.Join(", ", properties.Select(p => QuoteTable(table) + "." + Quote(p.ColumnName)
                + (p.ColumnName == p.PropertyName ? string.Empty : " AS " + Quote(p.PropertyName))));
        }

        public virtual SqlQuery GetSelectFirst(Expression<Func<TEntity, bool>> predicate, params Expression<Func<TEntity, object>>[] includes)
        {
            var query = GetSelectAll(predicate, includes);
            query.SqlBuilder.Append("LIMIT 1");
            return query;
        }

        public virtual SqlQuery GetSelectAll(Expression<Func<TEntity, bool>> predicate, params Expression<Func<TEntity, object>>[] includes)
        {
            var parameters = new Dictionary<string, object>();
            var query = new SqlQuery(parameters);
            var select = query.SqlBuilder;
            var joins = new StringBuilder();
            select.Append("SELECT ").Append(SelectColumns(TableName, SqlProperties));
            for (int i = 0; i < (includes?.Length ?? 0); i++)
            {
                var include = IncludeInfo.Get(includes[i]);
                var join = include.Join;
                select.Append(", ").Append(QuoteTable(join.TableName)).Append('.').Append(Quote(join.ExternalKey))
                    .Append(" AS ").Append(SplitColumn(i + 1));
                var childProperties = GetSqlProperties(include.ChildType);
                if (childProperties.Length > 0)
                    select.Append(", ").Append(SelectColumns(join.TableName, childProperties));
                joins.Append(' ').Append(join.JoinKeyword).Append(' ').Append(QuoteTable(join.TableName))
                    .Append(" ON ").Append(QuoteTable(TableName)).Append('.').Append(Quote(join.Key))
                    .Append(" = ").Append(QuoteTable(join.TableName)).Append('.').Append(Quote(join.ExternalKey));
            }
            select.Append(" FROM ").Append(QuoteTable(TableName)).Append(joins).Append(' ');
            if (predicate != null)
                select.Append("WHERE ").Append(new WhereBuilder<TEntity>(this, parameters).Translate(predicate)).Append(' ');
            return query;
        }

        public virtual SqlQuery GetSelectById(object id, params Expression<Func<TEntity, object>>[] includes)
        {
            var key = SingleKey();
            var parameter = Expression.Parameter(typeof(TEntity), "e");
            var keyType = key.PropertyInfo.PropertyType;
            var value = id == null ? null : Convert.ChangeType(id, Nullable.GetUnderlyingType(keyType) ?? keyType);
            var predicate = Expression.Lambda<Func<TEntity, bool>>(
                Expression.Equal(Expression.Property(parameter, key.PropertyInfo), Expression.Constant(value, keyType)), parameter);
            return GetSelectAll(predicate, includes);
        }

        public virtual SqlQuery GetInsert(TEntity entity)
        {
            var columns = SqlProperties.Where(p => p != IdentitySqlProperty).ToList();
            var query = new SqlQuery(entity);
            query.SqlBuilder.Append("INSERT INTO ").Append(QuoteTable(TableName))
                .Append(" (").Append(string.Join(", ", columns.Select(p => Quote(p.ColumnName)))).Append(") VALUES (")
                .Append(string.Join(", ", columns.Select(p => "@" + p.PropertyName))).Append(')');
            if (IsIdentity)
                query.SqlBuilder.Append(SqlConnector == ESqlConnector.MySQL ? "; SELECT LAST_INSERT_ID()" : "; SELECT last_insert_rowid()");
            return query;
        }

        private string SetClause()
        {
            return string.Join(", ", SqlProperties.Where(p => !KeySqlProperties.Contains(p) && p != IdentitySqlProperty)
                .Select(p => Quote(p.ColumnName) + " = @" + p.PropertyName));
        }

        private string KeyWhereClause()
        {
            if (KeySqlProperties.Length == 0)
                throw new NotSupportedException($"{typeof(TEntity).Name} has no [Key] property to find its row by.");
            return string.Join(" AND ", KeySqlProperties.Select(p => Column(p) + " = @" + p.PropertyName));
        }

        private SqlPropertyMetadata SingleKey()
        {
            if (KeySqlProperties.Length != 1)
                throw new NotSupportedException($"{typeof(TEntity).Name} needs exactly one [Key] property.");
            return KeySqlProperties[0];
        }

        public virtual SqlQuery GetUpdate(TEntity entity)
        {
            var query = new SqlQuery(entity);
            query.SqlBuilder.Append("UPDATE ").Append(QuoteTable(TableName)).Append(" SET ").Append(SetClause())
                .Append(" WHERE ").Append(KeyWhereClause());
            return query;
        }

        public virtual SqlQuery GetUpdate(Expression<Func<TEntity, bool>> predicate, TEntity entity)
        {
            var where = new Dictionary<string, object>();
            var parameters = new DynamicParameters(entity);
            var query = new SqlQuery(parameters);
            query.SqlBuilder.Append("UPDATE ").Append(QuoteTable(TableName)).Append(" SET ").Append(SetClause())
                .Append(" WHERE ").Append(new WhereBuilder<TEntity>(this, where).Translate(predicate));
            parameters.AddDynamicParams(where);
            return query;
        }

        /// <summary>
        /// This is always a DELETE, because this stub has no logical delete; the package instead
        /// turns the delete of an entity marked with [Status] and [Deleted] into an UPDATE of that
        /// status.
        /// </summary>
        public virtual SqlQuery GetDelete(TEntity entity)
        {
            var query = new SqlQuery(entity);
            query.SqlBuilder.Append("DELETE FROM ").Append(QuoteTable(TableName)).Append(" WHERE ").Append(KeyWhereClause());
            return query;
        }

        public virtual SqlQuery GetDelete(Expression<Func<TEntity, bool>> predicate)
        {
            var parameters = new Dictionary<string, object>();
            var query = new SqlQuery(parameters);
            query.SqlBuilder.Append("DELETE FROM ").Append(QuoteTable(TableName)).Append(" WHERE ")
                .Append(new WhereBuilder<TEntity>(this, parameters).Translate(predicate));
            return query;
        }

        /// <summary>An include expression (e => e.Child) resolved to its [Join] property.</summary>
        internal sealed class IncludeInfo
        {
            public PropertyInfo Property;
            public JoinAttributeBase Join;
            public Type ChildType;
            public bool IsCollection;

            public static IncludeInfo Get(Expression<Func<TEntity, object>> include)
            {
                var body = include.Body;
                while (body is UnaryExpression unary && (unary.NodeType == ExpressionType.Convert || unary.NodeType == ExpressionType.ConvertChecked))
                    body = unary.Operand;
                var property = (body as MemberExpression)?.Member as PropertyInfo
                    ?? throw new NotSupportedException($"Include '{include}' is not a property of {typeof(TEntity).Name}.");
                var join = property.GetCustomAttribute<JoinAttributeBase>(true)
                    ?? throw new NotSupportedException($"{typeof(TEntity).Name}.{property.Name} has no join attribute.");
                var type = property.PropertyType;
                var enumerable = type != typeof(string) && type.IsGenericType
                    ? type.GetInterfaces().Concat(new[] { type }).FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                    : null;
                return new IncludeInfo
                {
                    Property = property,
                    Join = join,
                    IsCollection = enumerable != null,
                    ChildType = enumerable?.GetGenericArguments()[0] ?? type,
                };
            }
        }
    }
}
