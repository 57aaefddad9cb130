/*
 * Replaces Dapper's default DateTime and DateTimeOffset handling with custom type handlers, so
 * values read from the database come back in UTC. InstallDateTimeOffsetMapper registers both
 * handlers in Dapper's process-wide SqlMapper. It must run before the queries that should use
 * them.
 */
using Dapper;
using System;
using System.Data;
using System.Globalization;
using System.Threading;

namespace Telvevan.Core
{
    public static class DapperExtensions
    {
        private class DateTimeTypeHandler : SqlMapper.TypeHandler<DateTime>
        {
            public override void SetValue(IDbDataParameter parameter, DateTime value)
            {
                parameter.Value = value;
            }

            /// <summary>
            /// A DateTime read from the database goes through ToUniversalTime. A value whose Kind
            /// is Unspecified is treated as local time and shifted. Strings are parsed with the
            /// invariant culture as UTC. Any other provider type throws.
            /// </summary>
            public override DateTime Parse(object value)
            {
                switch (value)
                {
                    case DateTime _:
                        return ((DateTime)value).ToUniversalTime();
                    case string _:
                        return DateTime.Parse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                    default:
                        throw new InvalidOperationException("Must be DateTime or string.");
                }
            }
        }

        private class DateTimeOffsetTypeHandler : SqlMapper.TypeHandler<DateTimeOffset>
        {
            /// <summary>
            /// The parameter's declared DbType picks the representation. Date-time and Object
            /// parameters get the UTC DateTime. String parameters get UTC text with second
            /// precision and a literal trailing Z, so fractional seconds are dropped.
            /// DateTimeOffset parameters get the value unchanged. Anything else throws.
            /// </summary>
            public override void SetValue(IDbDataParameter parameter, DateTimeOffset value)
            {
                switch (parameter.DbType)
                {
                    case System.Data.DbType.DateTime:
                    case System.Data.DbType.Object:
                    case System.Data.DbType.DateTime2:
                        parameter.Value = value.UtcDateTime;
                        break;
                    case System.Data.DbType.AnsiString:
                    case System.Data.DbType.String:
                        parameter.Value = value.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ssZ");
                        break;
                    case System.Data.DbType.DateTimeOffset:
                        parameter.Value = value;
                        break;
                    default:
                        throw new InvalidOperationException("DateTimeOffset must be assigned to a DbType.DateTime SQL field.");
                }
            }

            public override DateTimeOffset Parse(object value)
            {
                switch (value)
                {
                    case DateTime _:
                        return new DateTimeOffset(((DateTime)value).ToUniversalTime());
                    case DateTimeOffset _:
                        return (DateTimeOffset)value;
                    case string _:
                        // Unlike the string case in DateTimeTypeHandler, this parse uses the
                        // current culture and keeps whatever offset the text states.
                        return DateTimeOffset.Parse((string)value);
                    default:
                        throw new InvalidOperationException("Must be DateTime or DateTimeOffset object to be mapped.");
                }
            }
        }

        /// <summary>
        /// Set from 0 to 1 by CompareExchange, so only the first call installs the handlers, even
        /// when several threads call at once. Later calls do nothing.
        /// </summary>
        static int DateTimeMapperInstalled = 0;
        public static void InstallDateTimeOffsetMapper()
        {
            if (Interlocked.CompareExchange(ref DateTimeMapperInstalled, 1, 0) == 0)
            {
                SqlMapper.RemoveTypeMap(typeof(DateTime));
                SqlMapper.RemoveTypeMap(typeof(DateTime?));
                SqlMapper.AddTypeHandler(typeof(DateTime), new DateTimeTypeHandler());
                SqlMapper.RemoveTypeMap(typeof(DateTimeOffset));
                SqlMapper.RemoveTypeMap(typeof(DateTimeOffset?));
                SqlMapper.AddTypeHandler(typeof(DateTimeOffset), new DateTimeOffsetTypeHandler());
            }
        }
    }
}
