/*
 * Combines child SQL criteria into one WHERE clause whose parts are joined with AND, once for the
 * parameterized SQL and once for the full SQL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Telvevan.Core.Data
{
    public class AndCriteria : LogicCriteria
    {
        public AndCriteria(IEnumerable<ISqlCriteria> items) : base(items)
        {

        }

        public override string GetSql()
        {
            var builder = new StringBuilder();
            builder.Append("WHERE ");

            var lastIndex = 0;
            foreach (var item in GetValidCriterias())
            {
                var sql = item.GetSql();
                // Removes every "WHERE " in the child's text so only the leading one remains. For
                // example, children "WHERE a=@a" and "WHERE b=@b" build "WHERE (a=@a) AND (b=@b)
                // AND " before the trailing separator is cut.
                sql = sql.Replace("WHERE ", string.Empty);

                builder.Append('(');
                builder.Append(sql);
                builder.Append(')');
                builder.Append(" AND ");
                // Points at the start of the last " AND ", which the Remove after the loop
                // deletes.
                lastIndex = builder.Length - 5;
            }

            builder.Remove(lastIndex, 5);

            return builder.ToString();
        }

        public override string GetFullSql()
        {
            var builder = new StringBuilder();
            builder.Append("WHERE ");

            var lastIndex = 0;
            foreach (var item in GetValidCriterias())
            {
                var sql = item.GetFullSql();
                sql = sql.Replace("WHERE ", string.Empty);

                builder.Append('(');
                builder.Append(sql);
                builder.Append(')');
                builder.Append(" AND ");
                lastIndex = builder.Length - 5;
            }

            builder.Remove(lastIndex, 5);

            return builder.ToString();
        }
    }
}
