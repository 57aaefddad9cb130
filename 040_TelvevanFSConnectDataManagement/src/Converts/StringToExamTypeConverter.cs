/*
 * One-way WPF converter that turns a numeric value into the name of the ExamType member with that
 * number, or into an empty string when nothing matches.
 */
using System;
using System.Windows.Data;
using Telvevan.Core.Data;

namespace Telvevan.FSConnect.DataManagement.Converts
{
    /// <summary>
    /// 检查类型转换器
    /// </summary>
    public class StringToExamTypeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            int exam;
            // Null, non-integer text, and numbers with no matching member all fall through to the
            // empty string.
            if (value != null && int.TryParse(value.ToString(), out exam))
            {
                // Enum members are scanned one by one and compared by their integer value; for
                // input "2" the name of the member whose value is 2 is returned, if one exists.
                foreach (ExamType examType in Enum.GetValues(typeof(ExamType)))
                {
                    if ((int)examType == exam)
                    {
                        // The member name is returned as text, not the enum value itself.
                        return examType.ToString();
                    }
                }
            }
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
          System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
