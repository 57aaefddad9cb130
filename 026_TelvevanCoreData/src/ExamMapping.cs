/*
 * Translates between ExamType and BoxExaminationType through two static lookup tables that mirror
 * each other, pairing SP with Spleen and the other members by the same name. Values missing from a
 * table fall back to Unknown, and a null box type maps to null.
 */
using System.Collections.Generic;
using Telvevan.FSConnect;

namespace Telvevan.Core.Data
{
    public class ExamMapping
    {
        /// <summary>
        /// When a member is added to either enum, both tables need the new pair. Otherwise the new
        /// value converts to Unknown in the direction whose table lacks it.
        /// </summary>
        private static readonly Dictionary<ExamType, BoxExaminationType> examToBoxMapping = new Dictionary<ExamType, BoxExaminationType>
        {
            { ExamType.M, BoxExaminationType.M },
            { ExamType.XL, BoxExaminationType.XL },
            { ExamType.S1, BoxExaminationType.S1 },
            { ExamType.S2, BoxExaminationType.S2 },
            { ExamType.Unknown, BoxExaminationType.Unknown },
            { ExamType.SP, BoxExaminationType.Spleen }
        };


        private static readonly Dictionary<BoxExaminationType, ExamType> boxToExamMapping = new Dictionary<BoxExaminationType, ExamType>
        {
            { BoxExaminationType.M, ExamType.M },
            { BoxExaminationType.XL, ExamType.XL },
            { BoxExaminationType.S1, ExamType.S1 },
            { BoxExaminationType.S2, ExamType.S2 },
            { BoxExaminationType.Unknown, ExamType.Unknown },
            { BoxExaminationType.Spleen, ExamType.SP }
        };


        public static BoxExaminationType GetBoxExaminationType(ExamType examType)
        {
            BoxExaminationType mappedType;
            if (!examToBoxMapping.TryGetValue(examType, out mappedType))
            {
                // return a default value for unknown or invalid types
                return BoxExaminationType.Unknown;
            }
            return mappedType;
        }

        /// <summary>
        /// Null in gives null out, so callers can tell an absent box type from one that maps to
        /// Unknown.
        /// </summary>
        public static ExamType? GetExamType(BoxExaminationType? boxType)
        {
            if (!boxType.HasValue)
            {
                return null;
            }

            ExamType mappedType;
            if (boxToExamMapping.TryGetValue(boxType.Value, out mappedType))
            {
                return mappedType;
            }
            else
            {
                // return a default value for unknown or invalid types
                return ExamType.Unknown;
            }
        }
    }
}
