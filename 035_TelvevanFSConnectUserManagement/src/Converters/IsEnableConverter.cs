/*
 * Decides whether a multi-binding target is enabled. It returns false as soon as any bound value
 * reads as true. Otherwise it returns true only if the first four values pass the account,
 * display-name and password rules.
 */
using Telvevan.FSConnect.UserManagement.Rules;
using System;
using System.Globalization;
using System.Windows.Data;

namespace Telvevan.FSConnect.UserManagement.Converters
{
    public class IsEnableConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values != null)
            {
                // Null items are skipped. Any item whose text parses as bool true, such as "True",
                // returns false at once, before any validation runs.
                foreach (var item in values)
                {
                    if (item == null)
                    {
                        continue;
                    }
                    bool.TryParse(item.ToString(), out bool flag);
                    if (flag)
                    {
                        return false;
                    }

                }
                var accountRule = new AccountValidationRules();
                var nameRule = new NameValidationRules();
                var passwordRule = new PasswordValidationRules();
                // Requires at least four values: values[0] goes through the account rule,
                // values[1] through the name rule, and values[2] and values[3] both through the
                // password rule. Fewer entries throw IndexOutOfRangeException.
                var one = accountRule.Validate(values[0], null).IsValid;
                var two = nameRule.Validate(values[1], null).IsValid;
                var three = passwordRule.Validate(values[2], null).IsValid;
                var four = passwordRule.Validate(values[3], null).IsValid;
                return one && two && three && four;
            }
            return false;

        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
