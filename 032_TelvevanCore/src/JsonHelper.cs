using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telvevan.Core
{
    /// <summary>
    /// JSON text to and from objects with the default Newtonsoft settings.
    /// </summary>
    public static class JsonHelper
    {
        public static string SerializeObject<T>(T obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        public static T DeserializeObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// True when the text is a JSON object or array, e.g. "{...}" or "[...]". With
        /// validate the text is also parsed; without it only its first and last characters are
        /// checked.
        /// </summary>
        public static bool IsJson(string str, bool validate)
        {
            if (string.IsNullOrWhiteSpace(str))
            {
                return false;
            }

            var text = str.Trim();
            if (!(text.StartsWith("{") && text.EndsWith("}")) && !(text.StartsWith("[") && text.EndsWith("]")))
            {
                return false;
            }

            if (!validate)
            {
                return true;
            }

            try
            {
                JToken.Parse(text);
                return true;
            }
            catch (JsonReaderException)
            {
                return false;
            }
        }
    }
}
