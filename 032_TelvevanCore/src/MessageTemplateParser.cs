/*
 * Renders a text template with data, using DotLiquid or RazorEngine. JSON input is deserialized
 * and handed to the object overload, which picks the engine; the async overloads run the same work
 * on the thread pool. For DotLiquid the data must become a Hash: JSON objects are converted
 * recursively by DotliquidHelper, string-keyed dictionaries are copied, and other objects are
 * round-tripped through JSON first. An unknown engine type yields an empty string.
 */
using DotLiquid;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Telvevan.Core.Enums;
using RazorEngine;
using RazorEngine.Templating;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Telvevan.Core
{
    public class MessageTemplateParser
    {
        public static string Parse(string input, string templateText, TemplateEngineType engineType) {
            // Null or empty input means there is no data, so the template text comes back
            // unrendered.
            if (string.IsNullOrEmpty(input)) return templateText;
            // JSON with an object at its root becomes a JObject here, which ParseByDotLiquid
            // handles directly.
            dynamic obj = JsonConvert.DeserializeObject<object>(input);
            return Parse(obj, templateText, engineType);
        }

        public static string Parse(object obj, string templateText, TemplateEngineType engineType) {
            if (obj == null) return templateText;

            switch (engineType) {
                case TemplateEngineType.DotLiquid:
                    return ParseByDotLiquid(obj, templateText);
                case TemplateEngineType.RazorEngine:
                    return ParseByRazorEngine(obj, templateText);
                default:
                    return string.Empty;
            }
        }

        public static async Task<string> ParseAsync(string input, string templateText, TemplateEngineType engineType) {
            return await Task.Run(() => { return Parse(input, templateText, engineType); });
        }

        public static async Task<string> ParseAsync(object obj, string templateText, TemplateEngineType engineType) {
            return await Task.Run(() => { return Parse(obj, templateText, engineType); });
        }

        private static string ParseByDotLiquid(object obj, string templateText) {
            string result = string.Empty;

            // An empty template renders to an empty string.
            if (obj == null || string.IsNullOrEmpty(templateText)) return result;

            Template template = Template.Parse(templateText);

            var jsonObj = obj as JObject;
            if (jsonObj is JObject) {
                Hash hashParams = DotliquidHelper.Parse(jsonObj);
                // Rendering with the invariant culture makes numbers and dates format the same on
                // any machine.
                result = template.Render(hashParams, CultureInfo.InvariantCulture);
            }
            else {
                var dict = obj as IDictionary<string, object>;
                if (dict is IDictionary<string, object>) {
                    // Copying and rendering of dictionaries are serialized by one static lock
                    // shared by every call.
                    lock (_dictLock) {
                        var uwritableDict = dict.ToDictionary(kv => kv.Key, kv => kv.Value);
                        // some generic dictionaries like Dictionary<string, object> that do not directly implement
                        // IDictionary<object, object>. In such cases, the Render method does not support it.
                        result = template.Render(Hash.FromDictionary(uwritableDict));
                    }
                }
                else {
                    // Any other object is serialized to JSON and read back; if that does not give
                    // a JObject, for example for a list, no rendering happens and the result stays
                    // empty.
                    var jObj = JsonConvert.DeserializeObject<object>(JsonConvert.SerializeObject(obj)) as JObject;
                    if (jObj is JObject) {
                        Hash hashParams = DotliquidHelper.Parse(jObj);
                        result = template.Render(hashParams, CultureInfo.InvariantCulture);
                    }
                }
            }

            return result;
        }

        private static string ParseByRazorEngine(object obj, string templateText) {
            // The template text's hash code is the cache key, so equal template texts reuse one
            // compiled template; the model type is taken from the object at run time.
            return Engine.Razor.RunCompile(templateText, templateText.GetHashCode().ToString(), obj.GetType(), obj);
        }

        private static readonly object _dictLock = new object();

        static class DotliquidHelper
        {
            public static DotLiquid.Hash Parse(JObject jsonObject) {
                if (jsonObject == null) return null;
                var result = new DotLiquid.Hash();

                foreach (var child in jsonObject.Children()) {
                    if (child.HasValues && child.Type == JTokenType.Property) {
                        var key = ((JProperty)child).Name;
                        // Values go through GetJTokenValue, so nested objects and arrays become
                        // nested Hash objects and lists.
                        var value = GetJTokenValue(((JProperty)child).Value);
                        result.Add(key, value);
                    }
                }

                return result;
            }

            public static List<object> Parse(JArray jArray) {
                if (jArray == null) return null;

                var result = new List<object>();

                // Objects in the array become Hash values; every other element goes through
                // GetJTokenValue, so nested arrays become nested lists.
                foreach (var jToken in jArray) {
                    switch (jToken.Type) {
                        case JTokenType.Object:
                            result.Add(Parse((JObject)jToken));
                            break;

                        default:
                            result.Add(GetJTokenValue(jToken));
                            break;
                    }
                }

                return result;
            }

            public static object GetJTokenValue(JToken jToken) {
                if (jToken == null) return null;

                switch (jToken.Type) {
                    case JTokenType.Object:
                        return Parse((JObject)jToken);

                    case JTokenType.Array:
                        return Parse((JArray)jToken);

                    case JTokenType.Integer:
                    case JTokenType.Float:
                    case JTokenType.String:
                    case JTokenType.Boolean:
                    case JTokenType.Date:
                    case JTokenType.Guid:
                        return ((JValue)jToken).Value;

                    // Any other token type, such as a JSON null, maps to null.
                    default:
                        return null;
                }
            }
        }
    }
}
