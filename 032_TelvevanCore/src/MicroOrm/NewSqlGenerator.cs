using MicroOrm.Dapper.Repositories.SqlGenerator;

namespace Telvevan.Core.MicroOrm
{
    /// <summary>
    /// The SQL generator the DS (023) and connectivity (024) repositories pass to DapperRepository:
    /// the MicroOrm generator for the given connector and quoting.
    /// </summary>
    public class NewSqlGenerator<TEntity> : SqlGenerator<TEntity> where TEntity : class
    {
        public NewSqlGenerator(ESqlConnector sqlConnector, bool useQuotationMarks = false)
            : base(sqlConnector, useQuotationMarks)
        {
        }
    }
}
