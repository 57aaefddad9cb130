/*
 * Maps a gender text to the Gender enum, matching the letters F and M without regard to case and
 * the two Chinese characters exactly.
 */
using System;
using Telvevan.Core.Data;

namespace Telvevan.Core.Common
{
    public static class GenderHelper
    {
        public static Gender? ConvertToGenderEnum(string gender)
        {
            // Null or empty input gives null, not UNKNOWN; any other unrecognised text gives
            // UNKNOWN.
            if(string.IsNullOrEmpty(gender)) return default;

            if (gender.Equals("F", StringComparison.OrdinalIgnoreCase) || gender.Equals("女", StringComparison.OrdinalIgnoreCase)) return Gender.Female;
            else if (gender.Equals("M", StringComparison.OrdinalIgnoreCase) || gender.Equals("男", StringComparison.OrdinalIgnoreCase)) return Gender.Male;
            else return Gender.UNKNOWN;
        }
    }
}
