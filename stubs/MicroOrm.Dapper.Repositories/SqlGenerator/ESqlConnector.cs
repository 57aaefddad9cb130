// Stand-in for the MicroOrm.Dapper.Repositories package (not served): the SQL dialects the generator
// writes.
namespace MicroOrm.Dapper.Repositories.SqlGenerator
{
    public enum ESqlConnector
    {
        MySQL = 1,
        SQLite = 3,
    }
}
