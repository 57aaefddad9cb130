/*
 * Validates a login account. Null or empty input fails; otherwise the text must start with an
 * ASCII letter followed by 1 to 15 word characters.
 */
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace Telvevan.FSConnect.UserManagement.Rules
{
    public class AccountValidationRules : ValidationRule
    {
        /// <summary>
        /// Total length is 2–16: "a1" passes, while "a" and "1ab" fail. In .NET, \w also accepts
        /// underscores and non-ASCII letters or digits after the first character.
        /// </summary>
        private const string Pattern = @"^[a-zA-Z]\w{1,15}$";
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            if (value == null)
                return new ValidationResult(false, "值不能为空");
            if (string.IsNullOrEmpty(value.ToString()))
                return new ValidationResult(false, "值不能为空");
            if (Regex.IsMatch(value.ToString(), Pattern))
            {
                return ValidationResult.ValidResult;
            }
            else
            {
                return new ValidationResult(false, "输入无效，请输入字母、数字或下划线，以字母开头，长度为2~16");
            }
        }
    }
}
