/*
 * Extension helpers turn loosely typed input into strings, numbers, lists and typed values, and
 * format amounts and text for display. Object input goes through ToString (or SafeString for
 * doubles) into string overloads that use TryParse and fall back to a caller default instead of
 * throwing. Null and unparsable input therefore both yield the default. The list splitters build
 * on SplitString and then on ToInt or ToInt64, so empty-input and separator rules carry over.
 * GetTValue and ToT try JSON deserialization for class types before Convert.ChangeType, and every
 * member is static with no shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Telvevan.Core
{
    /// <summary>
    /// 数据类型转换
    /// </summary>
    public static class ConvertExtensions
    {
        #region String To T

        /// <summary>
        /// 获取对象的字符串，并去除前后空格
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string SafeString(this object input)
        {
            // Null gives an empty string so string operations can be chained on the result. Any
            // other object is converted with its own ToString and trimmed, so " 12 " reaches
            // parsers as "12".
            return input == null ? string.Empty : input.ToString().Trim();
        }

        /// <summary>
        /// Convert Object To Double
        /// </summary>
        /// <param name="input">object</param>
        /// <param name="digits">保留几位小数</param>
        /// <returns></returns>
        public static Double ToDouble(this object input, int? digits = null)
        {
            // Delegates with a fallback of 0, so null, blank or unparsable input reads as 0 rather
            // than throwing.
            return ToDouble(input, 0, digits);
        }

        /// <summary>
        /// Convert Object To Double
        /// </summary>
        /// <param name="input">object</param>
        /// <param name="defaultValue">input为null或者无法转换时默认返回值</param>
        /// <param name="digits">保留几位小数</param>
        /// <returns></returns>
        public static Double ToDouble(this object input, Double defaultValue, int? digits = null)
        {
            var res = ToDoubleOrNull(input, digits);
            return res ?? defaultValue;
        }

        /// <summary>
        /// Convert Object To Double
        /// </summary>
        /// <param name="input">object</param>
        /// <param name="digits">保留几位小数</param>
        /// <returns></returns>
        public static Double? ToDoubleOrNull(object input, int? digits = null)
        {
            Double res;
            // SafeString turns null into an empty string, which TryParse rejects, so null input
            // yields null instead of throwing. Parsing follows the current culture's number
            // format.
            if (!Double.TryParse(input.SafeString(), out res)) return null;
            // Math.Round with a digit count rounds midpoints to the even neighbour, so 2.5 with
            // digits 0 becomes 2 and 3.5 becomes 4. Digits outside 0 to 15 make Math.Round throw
            // ArgumentOutOfRangeException.
            return digits == null ? res : Math.Round(res, digits.Value);
        }

        /// <summary>
        /// 判断long
        /// </summary>
        /// <param name="expression">表达式</param>
        /// <returns>true|false</returns>
        public static bool IsLong(this object expression)
        {
            if (expression == null)
            {
                return false;
            }
            return IsLong(expression.ToString());
        }

        /// <summary>
        /// 判断long
        /// </summary>
        /// <param name="expression">表达式</param>
        /// <returns>true|false</returns>
        public static bool IsLong(this string expression)
        {
            // Whitespace-only text fails the length check after trimming, so blank input is false.
            // Values beyond the long range fail TryParse and are also false.
            return !string.IsNullOrEmpty(expression) && expression.Trim().Length != 0 &&
                   long.TryParse(expression.Trim(), out long result);
        }

        /// <summary>
        /// 转换为long
        /// </summary>
        /// <param name="expression">表达式</param>
        public static long ToInt64(this object expression)
        {
            return ToInt64(expression, default(long));
        }

        /// <summary>
        /// 转换为long
        /// </summary>
        /// <param name="expression">表达式</param>
        /// <param name="defValue">缺省值</param>
        public static long ToInt64(this object expression, long defValue)
        {
            // Non-null input goes through its ToString, so a double 3.0 becomes "3" and parses,
            // while 3.5 becomes "3.5" and falls back to defValue.
            return expression != null ? ToInt64(expression.ToString(), defValue) : defValue;
        }

        /// <summary>
        /// 转换为long
        /// </summary>
        /// <param name="value">字符串</param>
        public static long ToInt64(this string value)
        {
            return ToInt64(value, 0);
        }

        /// <summary>
        /// 转换为long
        /// </summary>
        /// <param name="value">字符串</param>
        /// <param name="defValue">缺省值</param>
        public static long ToInt64(this string value, long defValue)
        {
            // Null or empty text returns defValue at once. Text that is not a whole number in the
            // long range, such as "1.5" or "x", also returns defValue.
            if (string.IsNullOrEmpty(value) || value.Length == 0) return defValue;
            return long.TryParse(value, out var result) ? result : defValue;
        }

        /// <summary>
        /// 判断int
        /// </summary>
        /// <param name="expression">表达式</param>
        /// <returns>true|false</returns>
        public static bool IsInt(this object expression)
        {
            if (expression == null)
            {
                return false;
            }
            return IsInt(expression.ToString());
        }

        /// <summary>
        /// 判断int
        /// </summary>
        /// <param name="expression">表达式</param>
        /// <returns>true|false</returns>
        public static bool IsInt(this string expression)
        {
            // A null, empty or blank string gives false; otherwise the trimmed text must parse as int.
            return !string.IsNullOrEmpty(expression) && int.TryParse(expression.Trim(), out var result);
        }

        /// <summary>
        /// 转换为int
        /// </summary>
        /// <param name="expression">表达式</param>
        public static int ToInt(this object expression)
        {
            return ToInt(expression, 0);
        }

        /// <summary>
        /// 转换为int
        /// </summary>
        /// <param name="expression">表达式</param>
        /// <param name="defValue">缺省值</param>
        public static int ToInt(this object expression, int defValue)
        {
            return expression != null ? ToInt(expression.ToString(), defValue) : defValue;
        }

        /// <summary>
        /// 转换为int
        /// </summary>
        /// <param name="value">字符串</param>
        public static int ToInt(this string value)
        {
            return ToInt(value, 0);
        }

        /// <summary>
        /// 转换为int
        /// </summary>
        /// <param name="value">字符串</param>
        /// <param name="defValue">缺省值</param>
        public static int ToInt(this string value, int defValue)
        {
            if (string.IsNullOrEmpty(value)) return defValue;
            // Values outside the int range, such as "3000000000", fail TryParse and yield defValue
            // rather than wrapping or throwing.
            return int.TryParse(value, out var result) ? result : defValue;
        }

        /// <summary>
        /// MoneyFormat
        /// </summary>
        /// <param name="amount">以分为单位的数值</param>
        /// <returns></returns>
        public static string MoneyFormat(this int amount)
        {
            //借助与混淆处理的- 作为默认值出现
            if (amount == int.MinValue)
            {
                // int.MinValue is treated as a marker for a missing amount and is shown as "?"
                // instead of being converted.
                return $"?";
            }

            // Divides as decimal so cents are not truncated. The "0.##" format drops trailing
            // zeros: 12345 gives "¥123.45", 1050 gives "¥10.5" and 1000 gives "¥10", with the
            // decimal separator taken from the current culture.
            return "¥" + ((decimal)amount / 100).ToString("0.##");
        }

        /// <summary>
        /// MoneyFormat
        /// </summary>
        /// <param name="amount">以分为单位的数值</param>
        /// <returns></returns>
        public static decimal MoneyFormatToDecimal(this int amount)
        {
            //借助与混淆处理的- 作为默认值出现
            if (amount == int.MinValue)
            {
                // The marker maps to zero, so it adds nothing when amounts are summed.
                return decimal.Zero;
            }

            return (decimal)amount / 100;
        }

        /// <summary>
        /// MoneyFormat
        /// </summary>
        /// <param name="amount">以分为单位的数值</param>
        /// <returns></returns>
        public static string MoneyFormatToString(this int amount)
        {
            //借助与混淆处理的- 作为默认值出现
            if (amount == int.MinValue)
            {
                // Unlike MoneyFormat, the marker is rendered as "0", and no currency sign is added
                // to any result.
                return $"0";
            }

            return ((decimal)amount / 100).ToString("0.##");
        }

        /// <summary>
        /// 将字符串以物品格式显示，如{number}{unit}
        /// </summary>
        /// <param name="str"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static string FormatWith(this string str, params object[] args)
        {
            // Plain string.Format, so a placeholder index beyond args, such as {2} with two
            // arguments, throws FormatException.
            return string.Format(str, args);
        }

        /// <summary>
        /// 格式化字符串告诉,超出部分用fillFlag替代
        /// </summary>
        /// <param name="str"></param>
        /// <param name="maxLength"></param>
        /// <param name="fillFlag"></param>
        /// <returns></returns>
        public static string ShortFormat(this string str, int maxLength, string fillFlag = "...")
        {
            if (string.IsNullOrEmpty(str))
            {
                return "";
            }
            if (str.Length > maxLength)
            {
                // The cut keeps maxLength minus the filler length, so the result is exactly
                // maxLength long: "abcdefghij" with maxLength 8 gives "abcde...". A maxLength
                // smaller than the filler length makes Substring throw.
                str = str.Substring(0, maxLength - fillFlag.Length) + fillFlag;
            }
            return str;
        }

        /// <summary>
        /// 对字符串进行中间毁坏处理
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string HideMiddleString(this string str)
        {
            string hideStr = "";
            if (string.IsNullOrEmpty(str))
            {
                return "";
            }
            // Each case replaces the hidden part with a single '*', however many characters it
            // covers.
            switch (str.Length)
            {
                case 0:
                    hideStr = "";
                    break;

                case 1:
                    hideStr = "*";
                    break;

                case 2:
                    hideStr = str[0].ToString() + "*";
                    break;

                // Alphanumeric strings of five or more characters keep two characters at each end:
                // "abc12345" gives "ab*45".
                case int _ when str.Length >= 5 && Regex.IsMatch(str, "^[a-zA-Z0-9]*$"):
                    hideStr = str.Substring(0, 2) + "*" + str.Substring(str.Length - 2, 2);
                    break;

                default:
                    // All other strings of three or more characters keep one character at each
                    // end, including non-ASCII text and alphanumeric text of three or four
                    // characters: "abcd" gives "a*d".
                    hideStr = str.Substring(0, 1) + "*" + str.Substring(str.Length - 1, 1);
                    break;
            }
            return hideStr;
        }

        /// <summary>
        /// 获取字符串的字节长度，默认为当前系统编码
        /// </summary>
        /// <param name="str"></param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public static int GetByteCount(this string str, Encoding encoding = null)
        {
            // Encoding.Default depends on the runtime and system, so pass an explicit encoding
            // when the count must be stable. A null str makes GetByteCount throw
            // ArgumentNullException.
            encoding = encoding ?? Encoding.Default;
            return encoding.GetByteCount(str);
        }

        /// <summary>
        /// 将string转换为string集合
        /// </summary>
        /// <param name="str"></param>
        /// <param name="splitCharArray"></param>
        /// <param name="canRepeat">是否允许重复数据</param>
        /// <returns></returns>
        public static List<string> SplitString(this string str, char[] splitCharArray = null, bool canRepeat = false)
        {
            if (string.IsNullOrWhiteSpace(str))
            {
                return null;
            }
            splitCharArray = splitCharArray ?? new char[] { ',' };
            // RemoveEmptyEntries drops gaps such as in "a,,b", but entries are not trimmed, so "a,
            // b" yields "a" and " b".
            string[] arrTemp = str.Split(splitCharArray, StringSplitOptions.RemoveEmptyEntries);
            if (arrTemp == null || arrTemp.Length == 0)
            {
                // Reached when the text contains only separators, such as ",,,".
                return null;
            }
            //是否允许重复
            if (canRepeat)
            {
                return arrTemp.ToList();
            }

            // Distinct uses ordinal, case-sensitive string equality, so "A" and "a" both stay.
            return arrTemp.Distinct().ToList();
        }

        /// <summary>
        /// 将string转换为int集合
        /// </summary>
        /// <param name="str"></param>
        /// <param name="splitCharArray"></param>
        /// <param name="canRepeat"></param>
        /// <param name="isMoreThanZero">数据必须大于0否则返回null</param>
        /// <returns></returns>
        public static List<int> SplitStringToInt32(this string str, char[] splitCharArray = null, bool canRepeat = false, bool isMoreThanZero = true)
        {
            // Inherits SplitString's rules, so blank or separator-only input returns null. Input
            // whose values are all filtered out later returns an empty list instead.
            List<string> listResult = SplitString(str, splitCharArray, canRepeat);
            if (listResult == null || listResult.Count <= 0)
            {
                return null;
            }
            // ToInt turns every unparsable entry into 0. A second Distinct follows because
            // different strings such as "3" and "03" parse to the same number.
            var res = listResult.Select(c => c.ToInt());
            if (!canRepeat)
            {
                res = res.Distinct();
            }
            if (isMoreThanZero)
            {
                // Removes non-positive values, including the 0 produced for unparsable entries.
                // For example, "3,03,x,-1" maps to 3,3,0,-1, becomes 3,0,-1 after Distinct, and
                // ends as [3].
                res = res.Where(c => c > 0);
            }
            return res.ToList();
        }

        /// <summary>
        /// 将string转换为long集合
        /// </summary>
        /// <param name="str"></param>
        /// <param name="splitCharArray"></param>
        /// <param name="canRepeat"></param>
        /// <param name="isMoreThanZero">数据必须大于0否则返回null</param>
        /// <returns></returns>
        public static List<long> SplitStringToInt64(this string str, char[] splitCharArray = null, bool canRepeat = false, bool isMoreThanZero = true)
        {
            List<string> listResult = SplitString(str, splitCharArray, canRepeat);
            if (listResult == null || listResult.Count <= 0)
            {
                return null;
            }
            // Same pipeline as SplitStringToInt32: ToInt64 maps unparsable entries to 0 before the
            // same Distinct and positive filters.
            var res = listResult.Select(c => c.ToInt64());
            if (!canRepeat)
            {
                res = res.Distinct();
            }
            if (isMoreThanZero)
            {
                res = res.Where(c => c > 0);
            }
            return res.ToList();
        }

        /// <summary>获取确切类型的值,如果字符串为空,则返回default(T)</summary>
        /// <remarks>str不为null有效</remarks>
        /// <typeparam name="T"></typeparam>
        /// <param name="str"></param>
        /// <returns></returns>
        public static T GetTValue<T>(this string str, T def = default(T))
        {
            if (!string.IsNullOrEmpty(str))
            {
                try
                {
                    // For class types, text that JsonHelper.IsJson accepts is deserialized as
                    // JSON. Other text, and every value type, goes to Convert.ChangeType.
                    if (typeof(T).IsClass && JsonHelper.IsJson(str, false))
                    {
                        return JsonHelper.DeserializeObject<T>(str);
                    }
                    else
                    {
                        // ChangeType parses through string's IConvertible with the current
                        // culture, so "12" becomes 12 for int. A target such as Guid throws and
                        // falls through to def.
                        return (T)Convert.ChangeType(str, typeof(T));
                    }
                }
                catch
                {
                }
            }
            // Reached for null or empty text and, because the catch above swallows every
            // exception, for any text that fails to convert.
            return def;
        }

        /// <summary>为确切类型转换失败时返回默认值，转换失败时返回null</summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static T ToT<T>(this object obj, T def = default(T))
        {
            // Only the three exception types in the filter below map to def. Any other exception
            // type raised inside, including during JSON deserialization, reaches the caller.
            try
            {
                // An object already of type T is returned unchanged, without conversion.
                if (obj is T)
                {
                    return (T)obj;
                }
                // Only string input to a class type is tried as JSON. A string that is empty or
                // not JSON falls through to ChangeType.
                if (obj is string && typeof(T).IsClass)
                {
                    var str = obj as string;
                    if (!string.IsNullOrEmpty(str) && JsonHelper.IsJson(str, false))
                    {
                        return JsonHelper.DeserializeObject<T>(str);
                    }
                }
                // Cast, format and overflow failures, for example from "abc" to int, return def.
                return (T)Convert.ChangeType(obj, typeof(T));
            }
            catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is OverflowException)
            {
                return def;
            }
        }
        #endregion

        #region

        /// <summary>
        /// 计算年龄
        /// </summary>
        /// <param name="birthDate"></param>
        /// <returns></returns>
        public static int CalculateAge(this DateTime? birthDate)
        {
            if (birthDate == null)
            {
                return 0;
            }
            else
            {
                // Uses local time, so the age increases at local midnight on the birthday.
                DateTime now = DateTime.Now;
                int age = now.Year - birthDate.Value.Year;
                // Subtracts one if this year's birthday has not come yet, so someone born on the
                // 10th of a month is still a year younger on the 9th of that month. A 29 February
                // birthday counts as not yet reached on 28 February in non-leap years.
                if (now.Month < birthDate.Value.Month || (now.Month == birthDate.Value.Month && now.Day < birthDate.Value.Day))
                {
                    age--;
                }
                return age;
            }
        }
        #endregion
    }
}
