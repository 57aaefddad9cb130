/*
 * Reads a short list of exams (uid, stiffness, CAP) from the exam table through Dapper. The SQL
 * text is built up in a StringBuilder, and the date bounds go into an ExpandoObject that is passed
 * as named parameters. The sort column and direction cannot be parameters, so they are checked
 * against patterns and then joined into the text. Paging adds a LIMIT clause.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Data
{
    public class BasicExamDataSource : DBDataSource<ExamBasic>, IBasicExamDataSource
    {
        public BasicExamDataSource(string connStr, string database) : base(connStr, database)
        {

        }

        public async override Task<IEnumerable<ExamBasic>> Get(Request request)
        {
            var from = request.From;
            var to = request.To;
            var skip = request.Skip;
            var take = request.Take;
            var orderby = request.OrderBy;
            var orderbyType = request.OrderByType;

            // The 1=1 lets each optional filter begin with AND. StiffnessMedianValue is stored in
            // tenths, so dividing by 10 gives the stiffness value.
            var sb = new StringBuilder(
@"SELECT ExamUid as Id, StiffnessMedianValue/10 as Stiffness, CAPMedian as CAP
FROM exam where 1=1");
            dynamic parameters = new ExpandoObject();

            if (from != null)
            {
                // This compares strings, not dates. When ExamUid begins with yyyyMMdd, a uid from
                // the from day sorts after the bare eight digits and is kept. In the to filter, a
                // uid from the to day also sorts after them, so that day is dropped.
                sb.Append(" AND TRIM(ExamUid) > @from");
                parameters.from = from.Value.ToString("yyyyMMdd");
            }

            if (to != null)
            {
                sb.Append(" AND TRIM(ExamUid) < @to");
                parameters.to = to.Value.ToString("yyyyMMdd");
            }

            if (!string.IsNullOrEmpty(orderby))
            {
                if (!Regex.IsMatch(orderby, @"^[A-Za-z_][A-Za-z0-9_]*$"))
                {
                    throw new ArgumentException("invalid order by column", nameof(request));
                }

                // An empty direction is accepted and leaves the database's default order.
                if (!string.IsNullOrEmpty(orderbyType) && !Regex.IsMatch(orderbyType, @"^(?i:ASC|DESC)$"))
                {
                    throw new ArgumentException("invalid order by type", nameof(request));
                }

                sb.Append(" ORDER BY " + orderby + " " + orderbyType);
            }

            // A take of 0 or less adds no LIMIT, so skip is then ignored.
            if (take > 0)
            {
                sb.Append(string.Format(" LIMIT {0},{1}", skip, take));
            }

            using (IDbConnection conn = GetConnection())
            {
                // The cast to object is needed because a dynamic argument would make the call
                // dynamically bound, and extension methods such as QueryAsync cannot be called
                // that way.
                return await conn.QueryAsync<ExamBasic>(sb.ToString(), (object)parameters);
            }
        }

        public async Task<IEnumerable<ExamBasic>> Get(DateTime from, DateTime to)
        {
            return await Get(new Request() { From = from, To = to });
        }
    }
}
