/*
 * Extension method that reads the DescriptionAttribute text of an enum value and can fall back to
 * the member name.
 */
using Telvevan.Core;
using System;

namespace Telvevan.Core
{
    public static  class GetDescriptionHelper
    {
        public static string GetDescription(this System.Enum value, bool nameInstead = true)
        {
            Type type = value.GetType();
            // A value with no named member, such as a cast number, gives a null name, so null is
            // returned.
            string name = System.Enum.GetName(type, value);
            if (name == null)
            {
                return null;
            }

            System.Reflection.FieldInfo field = type.GetField(name);
            System.ComponentModel.DescriptionAttribute attr = Attribute.GetCustomAttribute(field,
                typeof(System.ComponentModel.DescriptionAttribute)) as System.ComponentModel.DescriptionAttribute;


            // For a member without the attribute, nameInstead true returns its name and false
            // returns null.
            if (attr == null && nameInstead == true)
            {
                return name;
            }

            return (attr == null) ? null : attr.Description;



        }
    }
}
