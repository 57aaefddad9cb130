/*
 * Newtonsoft.Json converter for nullable DateTime that keeps the clock time written in the JSON
 * and drops any offset. ReadJson takes date tokens directly and parses strings first with
 * DateTimeOffset.TryParse, then through ParseCustomDateTimeOffset. Writing is passed straight to
 * the writer.
 */
using Newtonsoft.Json;
using System;


namespace Telvevan.Core.Data
{
    public class IgnoreTimeZoneDateTimeConverter : JsonConverter<DateTime?>
    {

        // 保留的读取方法（处理字符串时间）
        public override DateTime? ReadJson(JsonReader reader, Type objectType, DateTime? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // A date token is returned as read; any other token that is not a string, including JSON null, yields null.
            if (reader.TokenType == JsonToken.Date)
            {
                // With DateParseHandling set to DateTimeOffset the reader yields an offset value,
                // and only its clock part is kept.
                if (reader.Value is DateTimeOffset readOffset)
                {
                    return readOffset.DateTime;
                }
                return (DateTime)reader.Value;
            }
            if (reader.TokenType == JsonToken.String)
            {
                var dateTimeString = reader.Value.ToString();

                // 处理标准格式
                if (DateTimeOffset.TryParse(dateTimeString, out DateTimeOffset dateTime))
                {
                    // DateTimeOffset.TryParse is tried first; it accepts ISO and culture formats.
                    return dateTime.DateTime; // 不调整时区
                }

                // 处理自定义格式
                var dateTimeOffset = ParseCustomDateTimeOffset(dateTimeString);
                // Reached only when standard parsing failed, so this relies on trimming the offset
                // suffix.
                if (dateTimeOffset.HasValue)
                {
                    return dateTimeOffset?.DateTime;
                }
            }
            // Also returned for strings that neither parser accepts.
            return null;

        }

        // 写入方法保持默认
        public override void WriteJson(JsonWriter writer, DateTime? value, JsonSerializer serializer)
        {
            // 直接使用默认序列化，不处理时区
            writer.WriteValue(value);
        }

        // 保留的自定义解析方法
        public DateTimeOffset? ParseCustomDateTimeOffset(string dateTimeString)
        {
            // Splits at the last '+' or '-'. In a string with no offset whose date uses hyphens,
            // this lands inside the date part.
            var lastPlusIndex = dateTimeString.LastIndexOfAny(new char[] { '+', '-' });
            if (lastPlusIndex == -1)
            {
                if (DateTimeOffset.TryParse(dateTimeString, out DateTimeOffset dateTimeOffsetDefault))
                {
                    return dateTimeOffsetDefault;
                }
                return null;
            }
            var datePart = dateTimeString.Substring(0, lastPlusIndex);
            var timeZoneOffset = dateTimeString.Substring(lastPlusIndex);

            // Keeps only six characters of the suffix, e.g. "+08:00", and drops anything after it.
            if (timeZoneOffset.Length >= 6)
            {
                var timeZonePart = timeZoneOffset.Substring(0, 6);
                if (DateTimeOffset.TryParse(datePart + timeZonePart, out DateTimeOffset dateTimeOffset))
                {
                    return dateTimeOffset;

                }
            }

            // Last attempt uses the whole string unchanged.
            if (DateTimeOffset.TryParse(dateTimeString, out DateTimeOffset dateTimeOffsetResult))
            {
                return dateTimeOffsetResult;
            }

            return null;
        }
    }


}
