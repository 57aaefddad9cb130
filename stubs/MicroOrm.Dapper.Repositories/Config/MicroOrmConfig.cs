// Stand-in for the MicroOrm.Dapper.Repositories package (not served): the defaults of a SqlGenerator
// made without arguments.
using MicroOrm.Dapper.Repositories.SqlGenerator;

namespace MicroOrm.Dapper.Repositories.Config
{
    public static class MicroOrmConfig
    {
        public static ESqlConnector SqlProvider { get; set; } = ESqlConnector.MySQL;

        public static bool UseQuotationMarks { get; set; }
    }
}
