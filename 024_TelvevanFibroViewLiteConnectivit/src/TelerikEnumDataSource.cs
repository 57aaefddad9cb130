/*
 * Builds Telerik's enum member list for TEnum but leaves out members marked Browsable(false), so
 * pickers show only browsable values.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Telerik.Windows.Data;

namespace Telvevan.FibroViewLite.Connectivity
{
  public static class TelerikEnumDataSource
  {
    public static IEnumerable<EnumMemberViewModel> FromTypeBrowsable<TEnum>() where TEnum : struct
    {
      // Members with no Browsable attribute, or with Browsable(true), are kept. This name query is
      // lazy and is rescanned for each member it is checked against.
      var nonBrowsableFields = typeof(TEnum).GetMembers()
        .Where(m => m.GetCustomAttribute<BrowsableAttribute>()?.Browsable == false)
        .Select(m => m.Name);

      return EnumDataSource.FromType<TEnum>().Where(m => !nonBrowsableFields.Contains(m.Name));
    }
  }
}
