// Stand-in for Telerik UI for WPF (not served by any registry): EnumDataSource lists an enum's members as
// EnumMemberViewModel items for combo boxes: the value, the member name and a display name taken from the
// member's [Display(Name)] or [Description] attribute (the name when it has neither).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;

namespace Telerik.Windows.Data
{
    public class EnumMemberViewModel
    {
        public EnumMemberViewModel(object value, string name, string displayName, string description)
        {
            Value = value;
            Name = name;
            DisplayName = displayName;
            Description = description;
        }

        public object Value { get; }

        public string Name { get; }

        public string DisplayName { get; }

        public string Description { get; }

        public override string ToString()
        {
            return DisplayName;
        }
    }

    public static class EnumDataSource
    {
        public static IEnumerable<EnumMemberViewModel> FromType<TEnum>()
        {
            return FromType(typeof(TEnum));
        }

        public static IEnumerable<EnumMemberViewModel> FromType(Type enumType)
        {
            enumType = Nullable.GetUnderlyingType(enumType) ?? enumType;
            return enumType.GetFields(BindingFlags.Public | BindingFlags.Static)
                .Select(f =>
                {
                    var display = f.GetCustomAttribute<DisplayAttribute>();
                    var description = f.GetCustomAttribute<DescriptionAttribute>()?.Description;
                    var displayName = display?.GetName() ?? description ?? f.Name;
                    return new EnumMemberViewModel(f.GetValue(null), f.Name, displayName, display?.GetDescription() ?? description);
                })
                .ToList();
        }
    }
}
