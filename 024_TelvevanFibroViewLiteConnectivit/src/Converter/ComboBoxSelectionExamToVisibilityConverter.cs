/*
 * Shows a bound element only when the source value's text equals the description of
 * ActionDataType.Exam or ActionDataType.ExamResult, and collapses it for any other value. The
 * conversion works one way only, and ConvertBack throws NotSupportedException.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using System;
using System.Windows;
using System.Windows.Data;

namespace Telvevan.FibroViewLite.Connectivity.Converter
{
    public class ComboBoxSelectionExamToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var val = value.ToString();
            switch (val)
            {
                // Matching is on text, so the bound value's ToString must give exactly the
                // GetDescription string.
                case var _ when val == ActionDataType.Exam.GetDescription() || val == ActionDataType.ExamResult.GetDescription():
                    return Visibility.Visible;
                default:
                    return Visibility.Collapsed;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
