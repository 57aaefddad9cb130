/*
 * Turns an enum value into the text of its DescriptionAttribute for a WPF binding, falling back to
 * the member name. Any other value becomes its ToString text, and null stays null. Both directions
 * run the same lookup, so ConvertBack also yields description text rather than an enum.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Windows.Data;

namespace Telvevan.FibroViewLite.Desktop.Converter
{
    public class EnumToDescriptionConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Enum en)
            {
                Type type = en.GetType();
                // GetMember finds a field only when ToString gives a single declared name. An
                // undefined value such as 5, or a flags combination such as "A, B", matches
                // nothing, so its plain ToString text is returned.
                MemberInfo[] memInfo = type.GetMember(en.ToString());
                if (memInfo != null && memInfo.Length > 0)
                {
                    // Only the first DescriptionAttribute declared directly on the member is used,
                    // and a null Description falls back to the name.
                    object[] attrs = memInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false);
                    if (attrs != null && attrs.Length > 0)
                        return ((DescriptionAttribute)attrs[0]).Description ?? en.ToString();
                }
                return en.ToString();
            }
            else
            {
                if (value == null)
                {
                    return null;
                }

                return value.ToString();
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Enum en)
            {
                Type type = en.GetType();
                MemberInfo[] memInfo = type.GetMember(en.ToString());
                if (memInfo != null && memInfo.Length > 0)
                {
                    object[] attrs = memInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false);
                    if (attrs != null && attrs.Length > 0)
                        return ((DescriptionAttribute)attrs[0]).Description ?? en.ToString();
                }
                return en.ToString();
            }
            else
            {
                if (value == null)
                {
                    return null;
                }

                return value.ToString();
            }
        }
    }
}
