/*
 * Returns the text of the DescriptionAttribute on an enum value's member. A null value gives an
 * empty string, while a value without a named member or without the attribute gives null.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace Telvevan.Core
{
    public static class EnumExtension
    {
        /// <summary>
        /// 获取值得描述,获取不到返回null
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string GetDescription(this Enum value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            Type e = value.GetType();
            // Enum.GetName gives null for a value that matches no member, such as a combined flags
            // value, so such values return null.
            string name = Enum.GetName(e, value);
            if (name != null)
            {
                FieldInfo field = e.GetField(name);
                if (field != null)
                {
                    if (Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) is DescriptionAttribute desc)
                    {
                        return desc.Description;
                    }
                }
            }
            return null;
        }
    }
}
