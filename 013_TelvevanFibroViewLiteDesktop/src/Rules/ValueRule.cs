/*
 * Accepts a value only when its text has at most two digits after the first '.' and it parses to a
 * double between Min and Max inclusive. Every failure reports ErrorString, and an unexpected
 * exception reports its own message instead.
 */
using System.Globalization;
using System.Windows.Controls;
using Telvevan.FibroViewLite.Desktop.Properties;

namespace Telvevan.FibroViewLite.Desktop.Rules
{
    public class ValueRule : ValidationRule
    {
        public double Min { get; set; }
        public double Max { get; set; }
        public string ErrorString { get; set; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            try
            {
                if (value == null)
                {
                    return new ValidationResult(false, ErrorString);
                }

                // For "3.145" the length is 5 and the dot index is 1, giving 5 - 1 - 1 = 3
                // decimals and a rejection. Without a dot the index is -1, which would count the
                // whole text, hence the reset to 0.
                int allLength = value.ToString().Length;
                int index = value.ToString().IndexOf('.');
                int length = allLength - index - 1;
                if (index == -1)
                {
                    length = 0;
                }
                if (length > 2)
                {
                    return new ValidationResult(false, ErrorString);
                }
                if (double.TryParse(value?.ToString(), out var val))
                {
                    if (val > Max || val < Min)
                    {
                        return new ValidationResult(false, ErrorString);
                    }
                    else
                    {
                        return new ValidationResult(true, null);
                    }
                }
                
                return new ValidationResult(false, ErrorString);

            }
            catch (System.Exception ex)
            {

                return new ValidationResult(false, ex.Message);
            }
        }
    }
}
