/*
 * A read-only Newtonsoft converter: integer tokens for int, long or object targets become Int32,
 * and every other token goes to the serializer unchanged.
 */
using System;
using Newtonsoft.Json;

public class JsonInt32Converter : JsonConverter
{
    public override bool CanWrite => false;

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        throw new NotSupportedException();
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Integer)
        {
            // Convert.ToInt32 throws OverflowException for integers outside the Int32 range.
            return Convert.ToInt32(reader.Value);
        }
        return serializer.Deserialize(reader);
    }

    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(int) || objectType == typeof(long) || objectType == typeof(object);
    }
}
