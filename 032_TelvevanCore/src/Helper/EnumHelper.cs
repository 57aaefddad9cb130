/*
 * Returns the text of an enum value's Description attribute, read by reflection from the field
 * named by the value. When the field has no attribute, it returns the plain name, such as
 * "Unknown".
 */
using System;
using System.ComponentModel;

namespace Telvevan.Core.Helper
{
    public class EnumHelper : Telvevan.Core.Helpers.IEnumHelper
    {
        public EnumHelper()
        {
        }

        public string GetEnumDescription(Enum enumValue)
        {
            var value = enumValue.ToString();
            var field = enumValue.GetType().GetField(value);
            var attribs = field.GetCustomAttributes(typeof(DescriptionAttribute), false);
            if (attribs == null || attribs.Length == 0)
            {
                return value;
            }
            var attribute = attribs[0] as DescriptionAttribute;
            return attribute.Description;
        }
    }
}
