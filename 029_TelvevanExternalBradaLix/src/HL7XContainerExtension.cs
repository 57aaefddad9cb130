/*
 * Extension methods that find child elements of an XML tree in the HL7 v3 namespace and read their
 * attributes. Elements are chosen with a small selector syntax: an element name followed by
 * bracketed attr=value filters. Child, ChildAt and ChildForeach look only one level down.
 * FindChild splits a slash-separated path into steps and searches depth-first, backtracking across
 * siblings when a branch finds nothing. Element names are resolved in Namespace, while filter
 * attributes are looked up without a namespace. ParseDateTime is a separate helper that tries a
 * list of exact date formats in turn.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace Telvevan.External.BradaLix
{
    public static class HL7XContainerExtension
    {
        /// <summary>
        /// Every element lookup puts the name into this namespace, so an element without it, or
        /// with a different one, is never found.
        /// </summary>
        public static readonly string Namespace = "urn:hl7-org:v3";
        /// <summary>
        /// Ordered from day precision to second precision, and ParseDateTime tries formats in the
        /// order given. An 8-digit value fits only the first format and a 14-digit value only the
        /// second.
        /// </summary>
        public static readonly string[] DateTimeFormats = new string[] { "yyyyMMdd", "yyyyMMddHHmmss" };

        /// <summary>
        /// Index 0 of settings is the element name, so filters start at 1, and with no filters
        /// every element matches. Each filter must contain '='. The text after the first '=', up to
        /// any next '=', is compared ordinally with the trimmed attribute value. A missing
        /// attribute gives null, which never equals a filter value.
        /// </summary>
        static bool MatchProperties(this XElement element, string[] settings)
        {
            bool match = true;
            for (int i = 1; i < settings.Length; i++)
            {
                string[] attrs = settings[i].Split('=');
                var attr = element.Attribute(attrs[0])?.Value?.Trim();
                if (attr != attrs[1])
                {
                    match = false;
                    break;
                }
            }
            return match;
        }

        /// <summary>
        /// For each child whose name and filters fit path[pathDepth], it returns that child on the
        /// last step and otherwise recurses into it. If that branch finds nothing, the next sibling
        /// is tried. So for "a/b" the first a that has a b child wins, not simply the first a.
        /// Returns null when element is null, the steps are exhausted or nothing fits.
        /// </summary>
        static XElement FindChild(XContainer element, string[] path, int pathDepth)
        {
            if (element == null || pathDepth >= path.Length)
            {
                return null;
            }

            // Same filter parsing and check as MatchProperties, done inline: "x[k=v][m=n]" becomes
            // ["x","k=v","m=n"].
            string[] pathProp = path[pathDepth].Split(new char[] { '[', ']' }, StringSplitOptions.RemoveEmptyEntries);
            string elementName = pathProp[0];
            var children = element.Elements(XName.Get(elementName, Namespace));
            if (children.Count() == 0)
            {
                return null;
            }

            for (int i = 0; i < children.Count(); i++)
            {
                var child = children.ElementAt(i);

                if (child != null)
                {
                    bool match = true;
                    for (int j = 1; j < pathProp.Length; j++)
                    {
                        string[] attrs = pathProp[j].Split('=');
                        var attr = child.Attribute(attrs[0])?.Value?.Trim();
                        if (attr != attrs[1])
                        {
                            match = false;
                            break;
                        }
                    }

                    if (match)
                    {
                        if (pathDepth == path.Length - 1)
                        {
                            return child;
                        }
                        else
                        {
                            var result = FindChild(child, path, pathDepth + 1);
                            if (result != null)
                            {
                                return result;
                            }
                        }
                    }
                }
            }

            return null;
        }


        /// <summary>
        /// 取子元素
        /// </summary>
        /// <param name="childName">子元素名称</param>
        /// <returns></returns>
        public static XElement Child(this XContainer element, string childName)
        {
            // '[' and ']' are both separators and empty pieces are dropped, so
            // "item[type=a][code=b]" yields the name and two filters.
            string[] pathValue = childName.Split(new char[] { '[', ']' }, StringSplitOptions.RemoveEmptyEntries);
            string elementName = pathValue[0];
            // Returns the first same-named child in document order that passes every filter, or
            // null.
            foreach (var child in element.Elements(XName.Get(elementName, Namespace)))
            {
                if (MatchProperties(child, pathValue))
                {
                    return child;
                }
            }
            return null;
        }


        /// <summary>
        /// 取序列中第n个子元素
        /// </summary>
        /// <param name="childName">子元素名称</param>
        /// <param name="index">元素序列号(从0开始)</param>
        /// <returns></returns>
        public static XElement ChildAt(this XContainer element, string childName, int index)
        {
            // index counts all children with this name, not only those passing the filters, and
            // the filters are then checked on that one child. With filter [type=a] and index 1, a
            // second child of type b yields null even if a third child has type a. index must not
            // be negative.
            if (element != null)
            {
                string[] pathValue = childName.Split(new char[] { '[', ']' }, StringSplitOptions.RemoveEmptyEntries);
                string elementName = pathValue[0];
                var children = element.Elements(XName.Get(elementName, Namespace));
                if (index <= children.Count() - 1)
                {
                    var child = children.ElementAt(index);
                    if (MatchProperties(child, pathValue))
                    {
                        return child;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            else if (childName == null)
            {
                // Reached only when element is null; with a null element and a non-null name the
                // method returns null.
                throw new ArgumentNullException("childName");
            }

            return null;
        }



        /// <summary>
        /// 按指定的路径查找子元素
        /// </summary>
        /// <param name="xmlPath">
        /// 路径子表达式以/分割分成多个子表达式依次从父元素查找, 子表达式格式元素名[属性1=值1|属性2=值2...],
        /// 如“referenceritem[origmediatype=application/xml]/reference”表示找到属性之origmediatype为application/xml的元素
        /// 再接着查找子元素名为reference的元素
        /// </param>
        /// <returns></returns>
        public static XElement FindChild(this XContainer element, string xmlPath)
        {
            // Each "/" outside square brackets starts a new step; a "/" inside an attribute filter
            // stays part of the filter value.
            var path = SplitPath(xmlPath);
            // The private overload starts matching at the first step and walks one step per level.
            return FindChild(element, path, 0);
        }

        /// <summary>
        /// Tracks bracket nesting so that '/' separates steps only outside brackets; "a[t=x/y]/b"
        /// gives "a[t=x/y]" and "b". A ']' with no open bracket is ignored, so depth never goes
        /// negative.
        /// </summary>
        private static string[] SplitPath(string xmlPath)
        {
            var parts = new System.Collections.Generic.List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i < xmlPath.Length; i++)
            {
                char c = xmlPath[i];
                if (c == '[')
                {
                    depth++;
                }
                else if (c == ']' && depth > 0)
                {
                    depth--;
                }
                else if (c == '/' && depth == 0)
                {
                    parts.Add(xmlPath.Substring(start, i - start));
                    start = i + 1;
                }
            }
            // The text after the last top-level '/' is always added, so a path with no '/' becomes
            // a single step.
            parts.Add(xmlPath.Substring(start));
            return parts.ToArray();
        }

        /// <summary>
        /// 根据元素名称和属性名获取第一个元素的属性值
        /// </summary>
        /// <param name="childName">子元素名</param>
        /// <param name="attributeName">属性名</param>
        /// <returns>属性值</returns>
        public static string ChildAttribute(this XContainer element, string childName, string attributeName)
        {
            // Null if no child matches or the attribute is absent. The value is returned
            // untrimmed, unlike the trimmed comparison used by the filters.
            return element.Child(childName)?.Attribute(attributeName)?.Value;
        }

        /// <summary>
        /// 根据元素名称和属性名获取第index个元素的属性值
        /// </summary>
        /// <param name="childName">子元素名</param>
        /// <param name="index">第index个子元素</param>
        /// <param name="attributeName">属性名</param>
        /// <returns></returns>
        public static string ChildAtAttribute(this XContainer element, string childName, int index, string attributeName)
        {
            // Inherits ChildAt's indexing, so index counts all same-named children rather than
            // only matching ones.
            return element.ChildAt(childName, index)?.Attribute(attributeName)?.Value;
        }

        /// <summary>
        /// 按XMLpath查找元素后获取属性值
        /// </summary>
        /// <param name="xmlPath">
        /// 路径子表达式以/分割分成多个子表达式依次从父元素查找, 子表达式格式元素名[属性1=值1|属性2=值2...],
        /// 如“referenceritem[origmediatype=application/xml]/reference”表示找到属性之origmediatype为application/xml的元素
        /// 再接着查找子元素名为reference的元素
        /// </param>
        /// <param name="attributeName">属性名</param>
        /// <returns></returns>
        public static string FindAttribute(this XContainer element, string xmlPath, string attributeName)
        {
            // Same null rules as ChildAttribute, applied to the element FindChild reaches.
            return element.FindChild(xmlPath)?.Attribute(attributeName)?.Value;
        }


        /// <summary>
        /// 遍历符合指定条件的子元素, 对每个元素执行回调
        /// </summary>
        /// <param name="childName">子元素名称及属性</param>
        /// <param name="action">回调函数, 参数分别为元素和符合的元素的index</param>
        public static void ChildForeach(this XContainer element, string childName, Action<XElement, int> action)
        {
            // A null container is a no-op and the action is never called.
            if (element == null)
            {
                return;
            }

            string[] pathValue = childName.Split(new char[] { '[', ']' }, StringSplitOptions.RemoveEmptyEntries);
            string elementName = pathValue[0];

            var children = element.Elements(XName.Get(elementName, Namespace));

            // The index passed to action counts matching children only. Children of types a, b, a
            // under filter [type=a] get indexes 0 and 1, which differs from ChildAt's index. A
            // null action still walks the children.
            int index = 0;
            foreach (var child in children)
            {
                if (MatchProperties(child, pathValue))
                {
                    action?.Invoke(child, index);
                    index++;
                }
            }
        }


        /// <summary>
        /// 将HL7字符串解析为DateTime对象
        /// </summary>
        /// <example>时间精度到天"20130111"; 精度到秒"20130111122345"</example>
        /// <param name="time">时间字符串</param>
        /// <returns></returns>
        public static DateTime ParseDateTime(string time, params string[] timeFormats)
        {
            // TryParseExact resets dateTime to MinValue on each failed attempt. The result is
            // therefore from the first format that parses, or DateTime.MinValue when none does,
            // when time is null or when no formats are given. The null provider means
            // current-culture rules, and the result has an unspecified DateTimeKind.
            DateTime dateTime = DateTime.MinValue;
            foreach(var format in timeFormats)
            {
                try
                {
                    if (DateTime.TryParseExact(time, format, null, System.Globalization.DateTimeStyles.None, out dateTime))
                    {
                        break;
                    }
                }
                catch (Exception)
                {
                }
            }
            return dateTime;
        }
    }
}
