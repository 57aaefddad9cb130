/*
 * Static helpers for report templates: safe list indexing, a layout padding calculation returned
 * as an inch string, and a base64-to-bytes converter exposed to Telerik Reporting expressions.
 */
using Telvevan.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using Telerik.Reporting.Expressions;

namespace Telvevan.FibroViewLite.Reporting.Desktop.Common
{
    public static class Extend
    {
        /// <summary>
        /// Returns null for a null or empty list or for an index at or past Count. For example,
        /// index 2 on a two-item list gives null.
        /// </summary>
        public static string GetListItem(IList<string> list, int index)
        {
            if (list != null && list.Any() && list.Count() > index)
            {
                return list.ElementAtOrDefault(index);
            }
            return null;

        }

        public static string ReturnString(string str)
        {
            return str;
        }

        /// <summary>
        /// [< 图片高 - 底部标尺 - （计算式1 * 计算式2 / 100）] + "in"
        ///  图片高：424 （图片原始高度）
        ///  底部标尺：50/150=0.33（固定高度）
        ///  计算式1： M+P3+0.3（M为测量值中的最大深度；P3为探头到皮肤距离，根据探头不同而不同，VCTE探头的P3为0.5，LSM的P3为0）
        ///  计算式2：final depth+P3（测量值中的final depth与P3相加）
        /// </summary>
        public static string PaddingSize(string range, string value, string offset)
        {
            if (!string.IsNullOrEmpty(range) && !string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(offset))
            {
                var rangeNum = ConvertExtensions.ToDouble(range, null);
                var valueNum = ConvertExtensions.ToDouble(value, null);
                var offsetNum = ConvertExtensions.ToDouble(offset, null);
                // Computes range - offset - range*value/100, rounded to two places. For example,
                // range 4.24, value 50 and offset 0.33 give 4.24 - 0.33 - 2.12 = 1.79, returned as
                // "1.79in". Any empty argument yields an empty string instead.
                return string.Format("{0}{1}", Math.Round(rangeNum - offsetNum - rangeNum * valueNum / 100, 2), "in");
            }
            return string.Empty;
        }

        /// <summary>
        /// The attribute registers this method as a function callable from report expressions. Null
        /// passes through as null, and Convert.FromBase64String throws FormatException on malformed
        /// text.
        /// </summary>
        [Function(Category = "Image", Namespace = "ImageFunctions", Description = "Converts a base64 string to an image byte array")]
        public static byte[] ConvertFromBase64(string imageString)
        {
            return imageString == null ? null : Convert.FromBase64String(imageString);
        }
    }
}
