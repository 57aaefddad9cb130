/*
 * Makes Json.NET read JSON objects as Dictionary<string, object>, including objects nested under
 * values typed as object.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Telvevan.Core
{
    public class ConfigJsonConverter : CustomCreationConverter<Dictionary<string, object>>
    {
        public override bool CanConvert(Type objectType)
        {
            // Claiming object as well routes nested object-typed values through this converter.
            return objectType == typeof(object) || base.CanConvert(objectType);
        }

        public override Dictionary<string, object> Create(Type objectType)
        {
            return new Dictionary<string, object>();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Objects and nulls go to the base, which builds the dictionary from Create; arrays
            // and primitive values are left to the serializer.
            if (reader.TokenType == JsonToken.StartObject || reader.TokenType == JsonToken.Null)
                return base.ReadJson(reader, objectType, existingValue, serializer);

            return serializer.Deserialize(reader);
        }
    }
}
