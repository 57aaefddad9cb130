/*
 * Validates a display name. Null or empty input fails, and the text must consist only of word
 * characters or characters in the listed Unicode range.
 */
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace Telvevan.FSConnect.UserManagement.Rules
{
    public class NameValidationRules : ValidationRule
    {
        /// <summary>
        /// The + quantifier sets only a minimum of one character and no upper bound. Spaces and
        /// punctuation such as "-" make the match fail.
        /// </summary>
        private const string Pattern = @"^[\w\u4e00-\u9fa5]+$";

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
                return new ValidationResult(false, "显示名称只能包含字母、数字、下划线,长度2~16。");
            }
        }


    }
}
