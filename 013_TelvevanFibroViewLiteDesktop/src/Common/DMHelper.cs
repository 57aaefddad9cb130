using System;
using Telvevan.Core.Data;

namespace Telvevan.Core.Common
{
    /// <summary>
    /// Reads the diabetes (DM) column of an imported patient sheet, as GenderHelper reads the
    /// gender column: null or "" gives null, yes/no texts give YES/No, any other text UNKNOWN.
    /// </summary>
    public static class DMHelper
    {
        public static IsOrNotEnum? ConvertToDMEnum(string dm)
        {
            if (string.IsNullOrEmpty(dm)) return default;

            dm = dm.Trim();
            if (dm.Equals("是") || dm.Equals("Y", StringComparison.OrdinalIgnoreCase) || dm.Equals("YES", StringComparison.OrdinalIgnoreCase) || dm == "1") return IsOrNotEnum.YES;
            else if (dm.Equals("否") || dm.Equals("N", StringComparison.OrdinalIgnoreCase) || dm.Equals("NO", StringComparison.OrdinalIgnoreCase) || dm == "0") return IsOrNotEnum.No;
            else return IsOrNotEnum.UNKNOWN;
        }
    }
}
