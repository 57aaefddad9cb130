/*
 * Combines child SQL criteria into one WHERE clause whose parts are joined with OR, in both the
 * parameterized and full SQL forms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Telvevan.Core.Data
{
    public class OrCriteria : LogicCriteria
    {
        public OrCriteria(IEnumerable<ISqlCriteria> items) : base(items)
        {
        }

        public override string GetSql()
        {
            var builder = new StringBuilder();
            builder.Append("WHERE ");

            var lastIndex = 0;
            foreach (var item in GetValidCriterias())
            {
                builder.Append('(');
                var sql = item.GetSql();
                // Strips every "WHERE " from the child so the clause keeps one leading keyword.
                // For example, "WHERE a=@a" and "WHERE b=@b" give "WHERE (a=@a) OR (b=@b)" once
                // the last " OR " is removed.
                sql = sql.Replace("WHERE ", string.Empty);
                builder.Append(sql);
                builder.Append(')');
                builder.Append(" OR ");
                lastIndex = builder.Length - 4;
            }
            // lastIndex stays 0 only when no valid child was seen, so an empty OR yields no clause
            // at all rather than a bare WHERE.
            if (lastIndex == 0)
                return string.Empty;
            builder.Remove(lastIndex, 4);
            return builder.ToString();
        }

        public override string GetFullSql()
        {
            var builder = new StringBuilder();
            builder.Append("WHERE ");
            var lastIndex = 0;

            foreach (var item in GetValidCriterias())
            {
                builder.Append('(');
                var sql = item.GetFullSql();
                sql = sql.Replace("WHERE ", string.Empty);
                builder.Append(sql);
                builder.Append(')');
                builder.Append(" OR ");
                lastIndex = builder.Length - 4;
            }
            if (lastIndex == 0)
                return string.Empty;
            builder.Remove(lastIndex, 4);
            return builder.ToString();
        }
    }
}
