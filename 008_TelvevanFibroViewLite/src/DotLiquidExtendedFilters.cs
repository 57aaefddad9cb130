/*
 * Custom DotLiquid filters. xpath and jsonpath pull one value out of XML or JSON input, xdate
 * turns a keyword into a relative date string, and sincedate and sincetime shift a date by a
 * number of units. Except for xpath, each filter catches any exception and returns null or its own
 * input, so a bad argument renders a fallback instead of stopping the template.
 */
using System;
using DotLiquid;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Telvevan.Core;

namespace Telvevan.FibroViewLite
{
    public static class DotLiquidExtendedFilters
    {
        /// <summary>
        /// return result as string
        /// </summary>
        /// <param name="input"></param>
        /// <param name="xpath"></param>
        /// <returns></returns>
        public static object xpath(object input, string xpath)
        {
            if (input == null)
            {
                return null;
            }
            
            // A string is parsed as XML; malformed text makes LoadXml throw, and since this filter
            // has no catch, the exception reaches the caller.
            if (input is string)
            {
                var doc = new XmlDocument();
                doc.LoadXml(input as string);
                // Only the first node that matches the path is used; no match gives null rather
                // than an error.
                return doc.SelectSingleNode(xpath)?.InnerText;
            }
            else if (input is XmlDocument)
            {
                return (input as XmlDocument).SelectSingleNode(xpath)?.InnerText;
            }
            else
            {
                return input;
            }
        }
        /// <summary>
        /// return result as string.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="jpath"></param>
        /// <returns></returns>
        public static object jsonpath(object input, string jpath)
        {
            try
            {


                if (input == null)
                {
                    return null;
                }
            
                else if (input is string)
                {
                    // Parse needs a JSON object at the root; an array or a bare value throws, and
                    // the catch returns null.
                    var obj = JObject.Parse((string)input);
                    return obj?.SelectToken(jpath)?.ToObject<object>();
                }
                else
                {
                    // A non-string input is serialised into a JObject first, so a template can
                    // query an ordinary CLR object by path; primitives fail here and give null.
                    var obj = JObject.FromObject(input);
                    return obj?.SelectToken(jpath)?.ToObject<object>();
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// thisweekstart, thisweekend, yesterday, tomorrow, today, now, utcnow, nextweekstart, nextweekend
        /// </summary>
        /// <param name="input"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        public static object xdate(object input, string format)
        {
            try
            {
                // Keywords are compared after ToLower, so "Today" and "TODAY" both match;
                // non-string input and unknown words come back unchanged.
                if (input is string inputStr)
                {
                    // lastyear, lastmonth, yesterday, tomorrow and today start from midnight of
                    // the current day, while now, nextmonth and nextyear keep the current time of
                    // day.
                    if(inputStr.ToLower() == "lastyear")
                        return DateTime.Now.Date.AddYears(-1).ToString(format);
                    if (inputStr.ToLower() == "lastmonth")
                        return DateTime.Now.Date.AddMonths(-1).ToString(format);
                    // The week keywords come from the FirstDayOfWeek and LastDayOfWeek extensions;
                    // the nextweek forms add seven days to the same results.
                    if (inputStr.ToLower() == "thisweekstart")
                        return DateTime.Now.FirstDayOfWeek().ToString(format);
                    else if(inputStr.ToLower() == "thisweekend")
                        return DateTime.Now.LastDayOfWeek().ToString(format);
                    else if (inputStr.ToLower() == "yesterday")
                        return DateTime.Now.Date.AddDays(-1).ToString(format);
                    else if(inputStr.ToLower() == "tomorrow")
                        return DateTime.Now.Date.AddDays(1).ToString(format);
                    else if(inputStr.ToLower() == "today")
                        return DateTime.Now.Date.ToString(format);
                    else if(inputStr.ToLower() == "now")
                        return DateTime.Now.ToString(format);
                    else if(inputStr.ToLower() == "utcnow")
                        return DateTime.UtcNow.ToString(format);
                    else if(inputStr.ToLower() == "nextweekstart")
                        return DateTime.Now.FirstDayOfWeek().AddDays(7).ToString(format);
                    else if(inputStr.ToLower() == "nextweekend")
                        return DateTime.Now.LastDayOfWeek().AddDays(7).ToString(format);
                    else if(inputStr.ToLower() == "nextmonth")
                        return DateTime.Now.AddMonths(1).ToString(format);
                    else if(inputStr.ToLower() == "nextyear")
                        return DateTime.Now.AddYears(1).ToString(format);
                    else
                        return input;
                }
                return input;
            }
            catch
            {
                // An invalid format string makes ToString throw FormatException, which lands here,
                // so the raw keyword is rendered.
                return input;
            }
        }

        /// <summary>
        /// Same as sincetime, but the start point is first cut to midnight; null or unparseable
        /// input starts from today.
        /// </summary>
        public static object sincedate(object input, string unit, double diff, string format)
        {
            try
            {
                DateTime dt = DateTime.Now;
                if(input is DateTime inputDateTime)
                {
                    dt = inputDateTime;
                }else if(DateTime.TryParse(input?.ToString(), out DateTime idt))
                {
                    dt = idt;
                }
                dt = dt.Date;
                // sincetime has its own catch that returns its argument, so an unsupported unit
                // here gives back the midnight DateTime, not the original input.
                return sincetime(dt, unit, diff, format);
            }
            catch
            {
                return input;
            }
        }

        /// <summary>
        /// Starts from input when it is a DateTime or parses as one, otherwise from the current
        /// time, then adds diff units; with a blank format it returns the DateTime itself,
        /// otherwise a formatted string.
        /// </summary>
        public static object sincetime(object input, string unit, double diff, string format)
        {
            try
            {
                DateTime dt = DateTime.Now;
                if (input is DateTime inputDateTime)
                {
                    dt = inputDateTime;
                }
                else if (DateTime.TryParse(input?.ToString(), out DateTime idt))
                {
                    dt = idt;
                }
                switch (unit?.ToLower())
                {
                    case "hour":
                        dt = dt.AddHours(diff); break;
                    case "day":
                        dt = dt.AddDays(diff); break;
                    case "week":
                        // A week is seven days, so diff 1.5 adds 10.5 days; hour and day also keep
                        // a fractional diff.
                        dt = dt.AddDays(7 * diff); break;
                    case "month":
                        // Months and years cut diff toward zero: 1.9 adds one month and -1.5
                        // subtracts one.
                        dt = dt.AddMonths((int)diff); break;
                    case "year":
                        dt = dt.AddYears((int)diff); break;
                    default:
                        // An unknown or null unit throws, and the catch below returns the original
                        // input.
                        throw new System.NotSupportedException($"unit {unit} is not supported.");
                }
                if (string.IsNullOrWhiteSpace(format))
                    return dt;

                return dt.ToString(format);
            }
            catch
            {
                return input;
            }
        }
    }
}
