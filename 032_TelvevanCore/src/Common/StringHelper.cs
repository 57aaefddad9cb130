/*
 * Strips bracketed text from one string or from a sequence of strings, treating ASCII and
 * full-width parentheses alike.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Telvevan.Core.Common
{
    public class StringHelper
    {
        /// <summary>
        /// 去除字符串中的括号及其内容（支持中文和英文括号）
        /// 如 "男(MALE)" -> "男"
        /// </summary>
        public static string RemoveParenthesesContent(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;

            // An opening bracket pairs with the next closing bracket of either kind, and openings
            // in between are not counted, so "a(b(c)d)" becomes "ad)".
            const string pattern = @"[\(（][^\)）]*[\)）]";
            return Regex.Replace(input, pattern, "").Trim();
        }


        /// <summary>
        /// Null or whitespace entries are dropped, so the list can be shorter than the input, while
        /// an entry such as "(x)" stays as an empty string.
        /// </summary>
        public static List<string> RemoveParenthesesListContent(IEnumerable<string> inputs)
        {
            // 判断输入是否为空或集合不包含任何条目
            if (inputs == null || !inputs.Any())
                return new List<string>();

            // 正则表达式：匹配成对的左括号及其后面内容直到匹配到对应的右括号
            const string pattern = @"[\(（][^\)）]*[\)）]";

            // 遍历输入集合并处理每个非空字符串，去除括号部分内容后返回真实内容
            return inputs
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => Regex.Replace(s, pattern, "").Trim())
                .ToList();
        }
    }
}
