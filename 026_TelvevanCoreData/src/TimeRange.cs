/*
 * Holds a start and an end time, either of which may be missing, to express a closed or open-ended
 * range.
 */
using System;

namespace Telvevan.Core.Data
{
    /// <summary>
    /// 时间范围
    ///  [From  - To], [From - ], [  - To]
    /// </summary>
    public class TimeRange
    {
        /// <summary>
        /// Printed in place of a missing bound.
        /// </summary>
        private const string QuestionMark = "?";

        /// <summary>
        /// 从(时间,null,时间的一部分,比如yyyy-MM)
        /// </summary>
        public DateTime? From { get; set; }

        /// <summary>
        /// 到(时间,null,时间的一部分,比如yyyy-MM)
        /// </summary>
        public DateTime? To { get; set; }

        /// <summary>
        /// Each present bound uses DateTime's default ToString for the current culture. A range
        /// with no From and some To prints as [?-&lt;To&gt;], and a range with both missing prints
        /// as [?-?].
        /// </summary>
        public override string ToString()
        {
            return "[" +
                (From != null ? ((DateTime)From).ToString() : QuestionMark)
                + "-"
                + (To != null ? ((DateTime)To).ToString() : QuestionMark)
                + "]";
        }
    }
}
