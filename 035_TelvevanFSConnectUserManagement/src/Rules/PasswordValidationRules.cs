/*
 * Validates password text. Null or empty input fails; otherwise it must be 4 to 16 ASCII letters,
 * digits or underscores.
 */
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace Telvevan.FSConnect.UserManagement.Rules
{
    public class PasswordValidationRules:ValidationRule
    {
        /// <summary>
        /// The pattern is anchored at both ends: "abc" fails on length, "ab cd" fails on the space,
        /// and "pass_12" passes.
        /// </summary>
        private const string Pattern = @"^[a-zA-Z0-9_]{4,16}$";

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
                return new ValidationResult(false, "密码只能包含字母、数字、下划线, 长度4~16");
            }
        }
    }
}
