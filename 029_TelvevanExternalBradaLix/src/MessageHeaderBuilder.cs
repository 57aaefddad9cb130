/*
 * Builds a string-to-string message header from a nested dynamic object, guided by a mapping file
 * of "HeaderName:path" lines. ParseHeaderMappings reads the file into name/path pairs.
 * GetDynamicValueByPath resolves each path, either as a "#" constant or as a dotted walk through
 * dictionaries with optional [n] list indexes. Build stores each result under its header name.
 * Paths that cannot be resolved yield empty strings rather than errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Telvevan.External.BradaLix
{
    class MessageHeaderBuilder
    {
        /// <summary>
        /// 根据message.headermapping 档案中指定的字段生成message header
        /// </summary>
        /// <param name="source">dynamic物件</param>
        /// <param name="headerMappingFile">header mapping档案</param>
        public static IDictionary<string, string> Build(dynamic source,string headerMappingFile)
        {
            // Returned empty, not null, when source is null or the mapping file is missing or has
            // no usable lines.
            IDictionary<string, string> header = new Dictionary<string, string>();

            if (source != null)
            {
                var headerMappings = ParseHeaderMappings(headerMappingFile);
                if (headerMappings != null && headerMappings.Count > 0)
                {
                    foreach (var item in headerMappings)
                    {
                        // Always a string, and an unresolved path yields "" so the header still
                        // gets its key. Keys are already unique from ParseHeaderMappings, so Add
                        // cannot collide here.
                        dynamic value = GetDynamicValueByPath(source, item.Value);
                        header.Add(item.Key, value);
                    }
                }
            }

            return header;
        }


        /// <summary>
        /// 从动态物件获取对应KeyPath的值
        /// </summary>
        /// <param name="source">动态物件</param>
        /// <param name="keyPath">以"."分割的路径</param>
        /// <example>
        /// 1. "#abc" 认为"abc"是一个常量, 常量直接返回#后面的值, 如"#abc"返回"abc"
        /// 2. "detail.data.value" 为连续object属性, 如"device.data.value"将返回device.data.value的值
        /// 3. "detail.data[index].value"
        ///    中括号中表示要获取的数组元素是第几个元素
        /// </example>
        /// <returns>以指定的path获取到的value的值</returns>
        static string GetDynamicValueByPath(IDictionary<string,dynamic> source, string keyPath)
        {
            // source and every nested value on the path must support ContainsKey and a string
            // indexer at runtime, since they are reached through dynamic dispatch.
            if (string.IsNullOrWhiteSpace(keyPath))
            {
                return string.Empty;
            }

            if (keyPath.StartsWith("#"))
            {
                return keyPath.Substring(1);
            }

            // "device.data[1].value" steps into source["device"], takes the second item of its
            // "data" list, then reads "value" from it. A missing key or a too-short list stops the
            // walk with null, which becomes "".
            var keys = keyPath.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            dynamic value = source;
            for (int i = 0; i < keys.Length; i++)
            {
                string key = keys[i];
                int index;
                bool isArray = TryParseArrayIndexer(key,out index,out key);
                if (value != null && value.ContainsKey(key))
                {
                    if(isArray)
                    {
                        // A value that is not an IEnumerable of reference-type items, such as an
                        // int array, casts to null and is treated like an out-of-range index.
                        var array = value[key] as IEnumerable<dynamic>;
                        if(array!=null && array.Count()>index)
                        {
                            value= array.ElementAt(index);
                        }
                        else
                        {
                            value = null;
                            break;
                        }
                    }
                    else
                    {
                        value = value[key];
                    }
                }
                else
                {
                    value = null;
                    break;
                }
            }

            // Whatever its type, the final value is rendered with ToString.
            return value?.ToString() ?? string.Empty;
        }


        /// <summary>
        /// 尝试解析数组indexer([123])
        /// </summary>
        /// <param name="keyPath">a[123]</param>
        /// <param name="index">返回123</param>
        /// <param name="key">返回a</param>
        /// <returns>True 如果是"[123]"indexer</returns>
        static bool TryParseArrayIndexer(string keyPath, out int index, out string key)
        {
            // Only a bracketed digit run at the very end counts. "a[12]" gives key "a" and index
            // 12, while "a[x]" and "a[1]b" stay plain keys.
            string indexReg = @"\[\d+\]$";
            index = -1;
            var match = Regex.Match(keyPath, indexReg);
            if (match.Success)
            {
                key = Regex.Split(keyPath, indexReg)[0];
                // If the digits overflow int, TryParse leaves index at 0, so the first item is
                // selected.
                int.TryParse(match.Value.Trim('[', ']').Trim(), out index);
                return true;
            }
            else
            {
                key = keyPath;
                return false;
            }
        }

        /// <summary>
        /// 解析header mapping档案
        /// </summary>
        /// <param name="headerMappingFile"></param>
        /// <returns></returns>
        static IDictionary<string, string> ParseHeaderMappings(string headerMappingFile)
        {
            // A missing file returns null, which Build treats as having no mappings.
            if(File.Exists(headerMappingFile))
            {
                char[] separator = new char[] { ':' };
                // A line qualifies if it contains a non-space run followed by ':' anywhere. It is
                // split at the first colon only, so "Time:#12:30" keeps "#12:30" as the path. Both
                // parts are trimmed, and duplicate names make ToDictionary throw.
                string pattern = @"\S+:\S*";
                return File.ReadAllLines(headerMappingFile)
                    .Where(line => Regex.IsMatch(line, pattern))
                    .Select(line => line.Split(separator, 2))
                    .ToDictionary(kv => kv[0]?.Trim(), kv => kv[1]?.Trim());
            }
            else
            {
                return null;
            }
        }


    }
}
