using Dapper;
using MySql.Data.Types;
using System;
using System.Data;
using System.Globalization;

namespace Telvevan.Core.Data.MySql
{
    /// <summary>
    /// DateTime handler for MySQL. MySQL DATETIME columns keep no time zone, so values are
    /// written as UTC and read back as UTC (DateTimeKind.Utc), matching the UTC values the SQLite
    /// handler in DapperExtensions hands out.
    /// </summary>
    public class MySqlDateTimeHandler : SqlMapper.TypeHandler<DateTime>
    {
        public override void SetValue(IDbDataParameter parameter, DateTime value)
        {
            parameter.Value = value.ToUniversalTime();
        }

        public override DateTime Parse(object value)
        {
            switch (value)
            {
                case DateTime dt:
                    return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
                case MySqlDateTime mdt:
                    return DateTime.SpecifyKind(mdt.GetDateTime(), DateTimeKind.Utc);
                case string s:
                    return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                default:
                    throw new InvalidOperationException("Must be DateTime or string.");
            }
        }
    }

    /// <summary>
    /// Used by the SQLite to MySQL data migration: rows are read from SQLite, where a DateTime
    /// comes back as local time (as the SQLite handler reads it), and written to MySQL as UTC,
    /// the form MySqlDateTimeHandler reads.
    /// </summary>
    public class MySqlMigrateDateTimeHandler : SqlMapper.TypeHandler<DateTime?>
    {
        public override void SetValue(IDbDataParameter parameter, DateTime? value)
        {
            parameter.Value = value.HasValue ? (object)value.Value.ToUniversalTime() : DBNull.Value;
        }

        public override DateTime? Parse(object value)
        {
            switch (value)
            {
                case null:
                case DBNull _:
                    return null;
                case DateTime dt:
                    return dt.ToUniversalTime();
                case MySqlDateTime mdt:
                    return DateTime.SpecifyKind(mdt.GetDateTime(), DateTimeKind.Utc);
                case string s:
                    return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                default:
                    throw new InvalidOperationException("Must be DateTime or string.");
            }
        }
    }
}
