/*
 * Holds small static helpers for the report layer: a bounds-checked list lookup, a string
 * pass-through, and a bone-mass calculation that parses three numeric strings and returns the
 * result rounded to two decimals with an "in" suffix.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Telvevan.Core;

namespace Telvevan.Business.Report.Common
{
  public static class Extend
  {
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
    /// Retrieves the bone mass.
    /// </summary>
    /// <param name="range">The range.</param>
    /// <param name="value">The value.</param>
    /// <param name="offset">The offset.</param>
    /// <returns></returns>
    //   Bone mass = RollerRange - RollersOff - ( (RollerRange*PlungerPosition)/100 )
    public static string PaddingSize(string range, string value, string offset)
    {
      if (!string.IsNullOrEmpty(range)
          && !string.IsNullOrEmpty(value)
          && !string.IsNullOrEmpty(offset))
      {
        var rollerRange = range.ToDouble();
        var plungerPosition = value.ToDouble();
        var rollersOff = offset.ToDouble();

        // For range 10, value 20 and offset 1 the result is 10 - 1 - (10 * 20 / 100) = 7, giving
        // "7in".
        return Math.Round(rollerRange - rollersOff - (rollerRange * plungerPosition / 100), 2) + "in";
      }

      // A null or empty value in any of the three inputs yields an empty string.
      return string.Empty;
    }

  }
}
