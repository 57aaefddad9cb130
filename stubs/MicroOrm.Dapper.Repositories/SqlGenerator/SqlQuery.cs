// Stand-in for the MicroOrm.Dapper.Repositories package (not served): generated SQL text and the
// parameters it names (a name-to-value dictionary, or the entity itself).
using System.Text;

namespace MicroOrm.Dapper.Repositories.SqlGenerator
{
    public class SqlQuery
    {
        public SqlQuery()
        {
            SqlBuilder = new StringBuilder();
        }

        public SqlQuery(object param)
            : this()
        {
            Param = param;
        }

        public StringBuilder SqlBuilder { get; }

        public object Param { get; set; }

        public virtual string GetSql()
        {
            return SqlBuilder.ToString();
        }
    }
}
