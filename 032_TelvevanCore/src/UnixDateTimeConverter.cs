/*
 * A Json.NET converter that reads DateTime and DateTime? values written as milliseconds since the
 * Unix epoch, given either as a JSON number or as numeric text, and returns them as UTC. Writing
 * is not supported. CanWrite returning false makes the serializer use its default output for these
 * types.
 */
using Newtonsoft.Json;
using System;

namespace Telvevan.Core
{
    public class UnixDateTimeConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return (objectType == typeof(DateTime) || objectType == typeof(DateTime?));
        }

        public UnixDateTimeConverter()
            : base()
        { }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            double timestamp = 0;

            // Integer tokens arrive as long and fractional ones as double or decimal. For example,
            // 1500 gives one and a half seconds after the epoch.
            if (reader.ValueType == typeof(long) || reader.ValueType == typeof(double) || reader.ValueType == typeof(decimal))
            {
                timestamp = Convert.ToDouble(reader.Value);
            }

            if (reader.ValueType == typeof(string))
            {
                // double.Parse uses the current culture and throws FormatException for text that
                // is not a number, such as an ISO date string.
                timestamp = double.Parse((string)reader.Value);
            }

            // Null reads as null for DateTime?; otherwise null or any other token type leaves
            // the timestamp at 0, so it reads as 1970-01-01 UTC.
            if (reader.TokenType == JsonToken.Null && objectType == typeof(DateTime?))
            {
                return null;
            }

            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(timestamp);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override bool CanRead
        {
            get
            {
                return base.CanRead;
            }
        }

        public override bool CanWrite
        {
            get
            {
                // False, so Json.NET does not call WriteJson, which would throw.
                return false;
            }
        }
    }
}
