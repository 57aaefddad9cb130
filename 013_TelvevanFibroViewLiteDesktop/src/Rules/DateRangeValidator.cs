/*
 * Rejects DateTime values before 1 January 1900 or after the current moment. Any other input,
 * including null, passes as valid.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace Telvevan.FibroViewLite.Desktop.Rules
{
    public class DateRangeValidator:ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value is DateTime dateTime)
            {
                if (dateTime < new DateTime(1900, 1, 1))
                {
                    return new ValidationResult(false, "日期必须大于等于1900年1月1日");
                }

                // The comparison includes the time of day, so today's date with a time later than
                // now fails.
                if (dateTime > DateTime.Now)
                {
                    return new ValidationResult(false, "日期必须小于等于当前日期");
                }
            }

            return ValidationResult.ValidResult;
        }
    }
}
