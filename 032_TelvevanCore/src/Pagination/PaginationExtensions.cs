namespace Telvevan.Core.Pagination
{
    /// <summary>
    /// Builds the SQL of one page (MySQL and SQLite LIMIT syntax) and the response shell that the
    /// caller fills with the rows it reads through that SQL.
    /// </summary>
    public static class PaginationExtensions
    {
        /// <summary>
        /// Writes the SQL of page pageIndex (from 0) into pagedSql. With paging false the SQL is
        /// handed back whole. param holds the caller's query parameters, which the caller binds
        /// when it runs pagedSql; the page bounds are whole numbers written into the SQL.
        /// </summary>
        public static PaginationResponse<T> GetPagedSql<T>(this string sql, int count, int pageSize, int pageIndex, ref string pagedSql, object param = null, bool paging = true)
        {
            pagedSql = paging ? string.Format("{0} LIMIT {1},{2}", sql, pageIndex * pageSize, pageSize) : sql;
            return new PaginationResponse<T>(null, count, pageIndex, pageSize);
        }
    }

    /// <summary>
    /// The same helper for callers that take the paged SQL through an out argument.
    /// </summary>
    public static class PaginationOutExtensions
    {
        public static PaginationResponse<T> GetPagedSql<T>(this string sql, int count, int pageSize, int pageIndex, out string pagedSql, object param = null, bool paging = true)
        {
            pagedSql = null;
            return PaginationExtensions.GetPagedSql<T>(sql, count, pageSize, pageIndex, ref pagedSql, param, paging);
        }
    }
}
