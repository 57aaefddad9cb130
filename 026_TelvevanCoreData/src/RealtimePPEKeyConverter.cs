/*
 * A Json.NET converter that deserializes properties typed as IRealtimePPEKey. It loads the JSON
 * object and materializes it as the concrete RealtimePPEKey class. CanConvert matches only that
 * exact interface type.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Telvevan.Core.Data.PPEModel;

namespace Telvevan.Core.Data
{
    public class RealtimePPEKeyConverter : JsonConverter
    {
        public override bool CanConvert(System.Type objectType)
        {
            return objectType == typeof(IRealtimePPEKey);
        }

        public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
        {
            return JObject.Load(reader).ToObject<RealtimePPEKey>();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new System.NotImplementedException();
        }
    }
}
