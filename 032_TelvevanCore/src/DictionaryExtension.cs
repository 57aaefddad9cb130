/*
 * Reads and writes values in nested string-keyed dictionaries, addressed by a KeyPath with one key
 * per level. Reads turn each intermediate value into a dictionary view (a dictionary, JObject,
 * list or plain object's properties). The final value is then converted by a dynamic cast, a plain
 * cast or JSON deserialization, and the typed helpers parse it from text. Writes create missing
 * intermediate dictionaries and refuse to pass through an existing value of another type. Every
 * traversal works on a clone of the KeyPath, because it consumes keys with RemoveFirst. Dates can
 * also be stored as day counts from 2000-01-01.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Telvevan.Core
{
    public static class DictionaryExtension
    {

        /// <summary>
        /// Day zero for ToIntDate and GetDateValue.
        /// </summary>
        private static DateTime _2000 = new DateTime(2000, 1, 1);

        public static object GetValue(this IDictionary<string, object> dic, KeyPath key)
        {
            // With T as object the read goes through the JSON branch of GetValue<T>. So a string
            // "123" comes back as Json.NET's long 123 rather than as the stored text.
            return dic.GetValue<object>(key);
        }



        public static DateTime? GetDateTimeValue(this IDictionary<string, object> dic, KeyPath key, string format)
        {
            string str = dic.GetValue<string>(key);
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }

            DateTime result;
            // Exact parsing uses the current thread culture for names and separators, and
            // AllowWhiteSpaces tolerates extra spaces.
            if (DateTime.TryParseExact(str, format, Thread.CurrentThread.CurrentCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out result))
            {
                return result;
            }
            return null;
        }

        public static int? GetIntValue(this IDictionary<string, object> dic, KeyPath key)
        {
            string val = dic.GetStringValue(key);
            if (string.IsNullOrEmpty(val))
            {
                return null;
            }

            int result;
            // int.TryParse rejects fractions and out-of-range text, so "1.5" or "3000000000" gives
            // null.
            if (int.TryParse(val, out result))
            {
                return result;
            }
            return null;
        }

        public static double? GetDoubleValue(this IDictionary<string, object> dic, KeyPath key)
        {
            string val = dic.GetStringValue(key);
            if (string.IsNullOrEmpty(val))
            {
                return null;
            }

            double result;
            // double.TryParse follows the current culture, so the accepted decimal separator
            // depends on it.
            if (double.TryParse(val, out result))
            {
                return result;
            }
            return null;
        }

        public static bool? GetBoolValue(this IDictionary<string, object> dic, KeyPath key)
        {
            // A missing or null value, or a text that is no boolean, gives null; a bool or a text
            // such as "true" gives its value.
            object val = dic.GetValue(key);
            if (val == null)
            {
                return null;
            }

            bool result;
            if (bool.TryParse(val.ToString(), out result))
            {
                return result;
            }
            return null;
        }


        public static int? ToIntDate(this DateTime date)
        {
            // Gives whole days since 2000-01-01: 2000-01-11 gives 10, 1999-12-31 gives -1, and the
            // time of day is truncated away.
            return (date - _2000).Days;
        }

        public static int? GetDateValue(this IDictionary<string, object> dic, KeyPath key, string format)
        {
            string str = dic.GetValue<string>(key);
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }

            DateTime result;
            if (System.DateTime.TryParseExact(str, format, Thread.CurrentThread.CurrentCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out result))
            {
                // A parsed date becomes the same day count that ToIntDate produces.
                return (result - _2000).Days;
            }
            return null;
        }

        public static string GetStringValue(this IDictionary<string, object> dic, KeyPath key)
        {
            // The final value is cast through dynamic to string, which succeeds only for values
            // stored as strings. Numbers, bools and other types fail inside GetValue<T>, are
            // caught, and read as null, so the typed getters built on this parse text values only.
            return dic.GetValue<string>(key);
        }

        public static TEnum? GetNullableEnumValue<TEnum>(this IDictionary<string, object> dic, KeyPath key) where TEnum : struct
        {
            string str = dic.GetValue<string>(key);
            TEnum result = default(TEnum);
            // Enum.TryParse accepts member names and numeric text, so "99" parses even when no
            // member has that value.
            if (!string.IsNullOrEmpty(str) && Enum.TryParse(str, out result))
            {
                return result;
            }
            return null;
        }

        public static TEnum GetEnumValue<TEnum>(this IDictionary<string, object> dic, KeyPath key) where TEnum : struct
        {
            string str = dic.GetValue<string>(key);
            TEnum result = default(TEnum);
            if (!string.IsNullOrEmpty(str))
            {
                // A failed parse leaves default(TEnum), the zero value, so a missing key and
                // unreadable text give the same result.
                Enum.TryParse(str, out result);
            }

            return result;
        }

        public static bool ContainsKeyPath(this System.Collections.Generic.IDictionary<string, object> dic, KeyPath key)
        {
            var currentDic = dic;

            // The path is cloned because RemoveFirst consumes it, which leaves the caller's
            // KeyPath intact.
            KeyPath innerKeyPath = (KeyPath)key.Clone();
            // Unlike GetValue<T>, keys are matched literally with no [n] handling, and only values
            // that already are IDictionary<string, object> are entered. Any other value makes
            // currentDic null and the answer false.
            while (innerKeyPath.KeyCount > 1 && currentDic != null)
            {
                string currK = innerKeyPath.First;
                if (currentDic.ContainsKey(currK))
                {
                    innerKeyPath.RemoveFirst();
                    currentDic = currentDic[currK] as System.Collections.Generic.IDictionary<string, object>;
                    continue;
                }
                return false;
            }

            if (currentDic == null)
            {
                return false;
            }

            // Only the last key's presence is tested, so a key stored with a null value still
            // counts.
            return currentDic.ContainsKey(innerKeyPath.First);
        }

        public static T GetValue<T>(this IDictionary<string, object> dic, KeyPath key)
        {
            var result = default(T);

            var currentDic = dic;

            KeyPath innerKeyPath = (KeyPath)key.Clone();
            while (innerKeyPath.KeyCount > 0)
            {
                if (innerKeyPath.KeyCount > 1)
                {
                    string currK = innerKeyPath.First;
                    // A [n] segment becomes n, matching the keys that ObjectToDictionary gives
                    // list items. Example: with {"items": ["a","b"]}, the keys items then [1] read
                    // "b".
                    string liveK = IsArrayIndexer(currK) ? GetArrayIndex(currK) : currK;
                    if (currentDic.TryGetValue(liveK, out var inner))
                    {
                        // A null intermediate value becomes an empty dictionary, so the next
                        // lookup misses instead of failing on null.
                        currentDic = ObjectToDictionary(inner);
                        innerKeyPath.RemoveFirst();
                        continue;
                    }
                    // A missing intermediate key throws, while a missing last key returns default.
                    // DynamicObject.GetValue catches this exception, but the typed helpers here do
                    // not.
                    throw new Exception("Sub config cannot be resolved for key [" + currK + "]");
                }
                else
                {
                    string currK = innerKeyPath.First;
                    string liveK = IsArrayIndexer(currK) ? GetArrayIndex(currK) : currK;
                    if (currentDic.TryGetValue(liveK, out var target))
                    {
                        try
                        {
                            if (target == null)
                            {
                                return result;
                            }

                            // For primitives, enums and string, the dynamic cast applies explicit
                            // conversions at run time, so a stored long reads as int. An
                            // impossible conversion throws, and the catch returns default.
                            if (typeof(T).IsPrimitive || typeof(T).IsEnum || typeof(T).Equals(typeof(string)))
                            {
                                return (T)(dynamic)target;
                            }

                            var targetStr = target?.ToString();

                            // Digit text with a leading zero, such as "007", is returned as is
                            // before the JSON test.
                            if (IsZeroLeadingNumberString(targetStr))
                            {
                                return (T)target;
                            }

                            if (IsValidJson(targetStr))
                            {
                                // Text that parses as JSON is deserialized to T, so a JSON object
                                // string can be read straight into a class.
                                return JsonConvert.DeserializeObject<T>(targetStr);
                            }

                            // Otherwise a plain cast is used; a mismatched type throws, and the
                            // catch gives default(T).
                            return (T)target;
                        }
                        catch (Exception)
                        {
                            return default(T);
                        }

                    }
                    return default(T);
                }
            }
            // Reached only for a KeyPath with no keys.
            return result;
        }


        private static bool IsZeroLeadingNumberString(string str)
        {
            // "0" and "007" match, while "", "70" and "0.5" do not.
            return !string.IsNullOrEmpty(str) && Regex.IsMatch(str, "^0[0-9]*$");
        }

        /// <summary>
        /// 根据KeyPath设置dic中对应的value，如果keypath中包括的keys不存在则自动创建key对应value,
        /// 如果key存在但是对应的value不是IDictionary<string,object>则无法自动创建子级keys抛出异常，举例
        /// 
        /// var d = new Dictionary<string,object> {{"FirstK",1}};
        /// 
        /// 下面语句将修改FirstK的值为 "v"
        /// d.SetValue("FirstK","v");
        /// 
        /// 下面语句将d修改为 {{"SecondK",{{"ThirdK","v"}}}}
        /// 
        /// d.SetValue("SecondK.ThirdK","v")
        /// 
        /// 下面语句将抛出异常,原因是"SecondK"会被设置为{{"ThirdK","v"}},改变已存在的value类型是被禁止的
        /// 
        /// d.SetValue("SecondK.ThirdK.FourthK","v")
        /// </summary>
        /// <param name="dic"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public static void SetValue(this IDictionary<string, object> dic, KeyPath key, object value)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            if (key.KeyCount == 0)
            {
                throw new Exception("Invalid KeyPath");
            }

            // Cloned so that consuming keys leaves the caller's path unchanged.
            KeyPath innerKeyPath = (KeyPath)key.Clone();
            if (innerKeyPath.KeyCount == 1)
            {
                dic[innerKeyPath.First] = value;
                return;
            }
            else if (innerKeyPath.KeyCount > 1)
            {
                var currentDic = dic;
                while (innerKeyPath.KeyCount > 1)
                {
                    string currK = innerKeyPath.First;
                    if (currentDic.TryGetValue(currK, out var inner))
                    {
                        if (!(inner is IDictionary<string, object>))
                        {
                            throw new Exception("Part of the KeyPath [" + currK + "] already have a value of Type " + inner.GetType().Name + ", Only IDictionary<string, object> is supported setting value by KeyPath");
                        }
                    }
                    else
                    {
                        inner = new Dictionary<string, object>();
                    }
                    // Writing back changes nothing for an existing dictionary and inserts a newly
                    // made one. New levels are plain Dictionary instances, whatever the root type.
                    currentDic[currK] = inner;
                    currentDic = (IDictionary<string, object>)inner;
                    innerKeyPath.RemoveFirst();
                    continue;
                }
                // The last key is overwritten if present, otherwise added.
                currentDic[innerKeyPath.First] = value;
                return;
            }
        }
        public static IDictionary<string, object> DeepenClone(this IDictionary<string, object> values)
        {
            if (values == null)
            {
                return null;
            }

            // The clone is always a plain Dictionary whatever the source type, and Add cannot
            // collide because the source keys are unique.
            Dictionary<string, object> deepClone = new Dictionary<string, object>();

            foreach (KeyValuePair<string, object> item in values)
            {
                // Only values whose runtime type is exactly Dictionary<string, object> are copied
                // recursively. Other dictionaries, lists and objects are shared by reference with
                // the source.
                if (item.Value is Dictionary<string, object> dicValue)
                {
                    deepClone.Add(item.Key, dicValue.DeepenClone());
                    continue;
                }

                deepClone.Add(item.Key, item.Value);
            }


            return deepClone;
        }

        /// <summary>
        /// 判断字符串是否是有效合法的Json字符串
        /// </summary>
        /// <param name="json">待判断的字符串</param>
        /// <returns>true：合法   false：不合法</returns>
        public static bool IsValidJson(string json)
        {
            try
            {
                // Any JSON token counts, including bare numbers, quoted strings, true and null,
                // not only objects and arrays.
                JToken.Parse(json);
                return true;
            }
            catch (JsonReaderException)
            {
                return false;
            }
        }

        private static IDictionary<string, object> ObjectToDictionary(object obj)
        {
            IDictionary<string, object> result = new Dictionary<string, object>();

            if (obj is IDictionary<string, object> dictionary)
            {
                // An existing string-keyed dictionary, ExpandoObject included, is used directly
                // rather than copied, so reads see its live contents.
                result = dictionary;
            }
            else if (obj is ExpandoObject expandoObject)
            {
                result = expandoObject;
            }
            else if (obj is JObject jObj)
            {
                // A JObject is converted into a new dictionary of its properties.
                result = jObj.ToObject<IDictionary<string, object>>();
            }
            else if (obj is IEnumerable<object> enumerable)
            {
                // A list of reference-typed items becomes keys "0", "1" and so on by position. A
                // list of value types such as int does not match IEnumerable<object> and reaches
                // the property branch below.
                var array = enumerable.ToArray();
                var dic = new Dictionary<string, object>(array.Length);
                for (int index = 0; index < array.Length; ++index)
                {
                    var item = array[index];
                    // Each list item is stored as is. Nested items are converted when traversed.
                    dic[index.ToString()] = item;
                }
                result = dic;
            }
            else if (obj != null)
            {
                var dic = new Dictionary<string, object>();
                // Any other object is read through its TypeDescriptor properties, keyed by
                // property name.
                foreach (PropertyDescriptor descriptor in TypeDescriptor.GetProperties(obj))
                {
                    var propObj = descriptor.GetValue(obj);
                    dic.Add(descriptor.Name, propObj);
                }
                result = dic;
            }
            // A null obj falls through to the empty dictionary made at the start.
            return result;
        }

        /// <summary>
        /// If the target config is a list or array and we want to get or set a sub config of the list or array, we can use a key [] to specify the index of the item which we want to get or set.
        /// E.g:
        /// var input=new List<object>{"str1","str2","str3"};
        /// create a keypath for tell the index of the item which we want to get or set, and then we can get or set the target item,
        /// var keyPath=new KeyPath("[0]");
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private static bool IsArrayIndexer(string key)
        {
            // The match is not anchored, so any key containing [digits] counts. For "[2]",
            // GetArrayIndex gives "2".
            return Regex.Match(key, @"\[\d+\]").Success;
        }

        private static string GetArrayIndex(string key)
        {
            // Trim removes brackets only from the ends, then whitespace.
            return key.Trim('[', ']').Trim();
        }



    }
}
