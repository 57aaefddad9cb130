/*
 * Compares strings in natural order. Equal strings give 0 and nulls sort first. Two strings that
 * both parse as dates are compared as dates. Otherwise both are split into alternating runs of
 * digits and non-digits, and the runs are compared pairwise.
 */
using System;

namespace Telvevan.Core.Embed
{
    internal static class NaturalComparer
    {
        public static int Compare(string first, string second, StringComparison comparison = StringComparison.Ordinal)
        {
            // process comparison
            if (string.Compare(first, second, comparison) == 0)
                return 0;

            // when comparison not match, do customized comparison

            // special case 1: null should to first
            if (first == null)
                return -1;

            if (second == null)
                return 1;

            // special case 2: if both are dates, compare them as dates
            DateTime f, s;

            // The date case applies only when both strings parse; a single parseable value falls
            // through to run comparison.
            if (DateTime.TryParse(first, out f) && DateTime.TryParse(second, out s))
                return f.CompareTo(s);

            // part comparison
            int ai = 0, bi = 0, result;

            // For "file2" against "file10", the "file" runs match, then 2 is compared with 10 as
            // numbers and gives -1. A plain ordinal comparison would have put "file10" first.
            do
            {
                bool firstIsNumber, secondIsNumber;

                var firstPart = GetNext(first, ref ai, out firstIsNumber);
                var secondPart = GetNext(second, ref bi, out secondIsNumber);
                if (firstIsNumber && secondIsNumber)
                    result = long.Parse(firstPart).CompareTo(long.Parse(secondPart));
                else
                    result = string.Compare(firstPart, secondPart, comparison);
            }
            while (result == 0 && (ai < first.Length || bi < second.Length));

            return result;
        }

        private static string GetNext(string s, ref int index, out bool isNumber)
        {
            if (index >= s.Length)
            {
                isNumber = false;
                return "";
            }

            // The run's kind is set by its first character, and the run extends while later
            // characters share it.
            isNumber = char.IsDigit(s[index]);
            var oi = index;

            while (index < s.Length && char.IsDigit(s[index]) == isNumber)
                index++;

            return s.Substring(oi, index - oi);
        }
    }
}
