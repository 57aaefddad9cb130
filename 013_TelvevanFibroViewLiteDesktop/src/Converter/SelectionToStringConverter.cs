/*
 * Joins the DisplayName of each selected item in values[0] into one string for a multi-binding, or
 * returns a placeholder prompt when that list is empty or absent. values[1] is not read.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using Telvevan.FibroViewLite.Desktop.Model;
using Telvevan.Core.Presentation;

namespace Telvevan.FibroViewLite.Desktop.Converter
{
    public class SelectionToStringConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Each element must be a SelectItemBase, since Cast fails during the join for any
            // other element type.
            if (values[0] is IList temp && temp.Count > 0)
            {
                var displays = temp.Cast<SelectItemBase>().Select(p => p.DisplayName);
                string split = ", ";
                if (values?.Length >= 3)
                {
                    if (values[2] is char ch)
                    {
                        // A char ';' in values[2] gives "A; B" instead of the default "A, B".
                        split = ch + " ";
                    }
                }

                return string.Join(split, displays);
            }

            return "请选择...";
        }


        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)

        {
            throw new NotSupportedException();
        }
    }
}
