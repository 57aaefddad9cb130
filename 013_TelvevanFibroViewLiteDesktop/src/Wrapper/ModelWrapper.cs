/*
 * Wraps a model so that view-model properties read and write it by reflection and validate every
 * write. Derived wrappers call SetValue and GetValue from property accessors, where
 * CallerMemberName supplies a name that must match a public property on T. Each SetValue stores
 * the value, raises PropertyChanged, then clears and rebuilds that property's errors from data
 * annotations and from the overridable ValidateProperty. Every error text passes through
 * DisplayError, which adds a line break to long contact-number messages based on the language in
 * the configuration copy.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.FSConnect.Localization;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Telvevan.FibroViewLite.Desktop.Wrapper
{
    /// <summary>
    /// 数据模型包装类
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ModelWrapper<T> : NotifyInputDataErrorInfoBase
    {
        private IConfiguration _copy;

        public T Model { get; }

        public ModelWrapper(IServiceContainer scope, T model) : base(scope)
        {
            // DisplayError reads Language from this clone rather than from _configuration.
            _copy = _configuration.Clone();
            Model = model;
        }

        /// <summary>
        ///     根据字段名称设置值
        /// </summary>
        protected virtual void SetValue<TValue>(TValue value, [CallerMemberName] string propertyName = null)
        {
            // If T has no public property with that name, GetProperty returns null and this line
            // throws.
            typeof(T).GetProperty(propertyName).SetValue(Model, value);
            OnPropertyChanged(propertyName);
            // The value is stored and announced before validation runs, so an invalid value stays
            // in the model with errors attached.
            ValidatePropertyInternal(propertyName, value);
        }

        /// <summary>
        ///     根据字段名称获取值
        /// </summary>
        /// <typeparam name="TValue"></typeparam>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        protected virtual TValue GetValue<TValue>([CallerMemberName] string propertyName = null)
        {
            // Throws InvalidCastException when TValue does not match the property's runtime value.
            var res = (TValue)typeof(T).GetProperty(propertyName).GetValue(Model);
            return res;
        }

        /// <summary>
        /// Validate settings
        /// </summary>
        /// <returns>错误信息</returns>
        protected virtual IEnumerable<string> ValidateProperty(string propertyName, object currentValue)
        {
            // A null value becomes an empty string, so a null DataFolder fails the
            // Directory.Exists check.
            string value = currentValue != null ? currentValue.ToString() : string.Empty;
            // Matches any surrogate code unit through \p{Cs}, which covers characters outside the
            // Basic Multilingual Plane such as most emoji, and also U+FFFD.
            bool hasEmoticon = Regex.IsMatch(value,
                @"\uD83D[\uDC00-\uDFFF]|\uD83C[\uDC00-\uDFFF]|\uFFFD|\p{Cs}");

            switch (propertyName)
            {
                case "DataFolder":
                    var allow = Directory.Exists(value);
                    if (!allow)
                        yield return Telvevan.FSConnect.Localization.Resources.Invalid_Setting_DataFolder;
                    break;
                case "Institution":
                case "ReportTitle":
                case "Physician":
                case "PhysicianCode":
                    if (hasEmoticon)
                        yield return Telvevan.FSConnect.Localization.Resources.Error_Input_Invalid_Character;
                    break;
                case "InstitutionImagePath":
                    // The extensions are checked as case-sensitive substrings anywhere in the
                    // path. For example, an existing "logo.png" passes.
                    if (!File.Exists(value) || (
                        !value.Contains("jpg") && !value.Contains("bmp") && !value.Contains("png")))
                        yield return Telvevan.FSConnect.Localization.Resources.Error_Image;
                    break;
            }
        }

        private void ValidatePropertyInternal(string propertyName, object currentValue)
        {
            // Old errors are cleared first, so both validators below rebuild the list for the new
            // value only.
            ClearErrors(propertyName);
            ValidateDataAnnotations(propertyName, currentValue);
            ValidateCustomErrors(propertyName, currentValue);
        }

        private void ValidateDataAnnotations(string propertyName, object currentValue)
        {
            // MemberName makes TryValidateProperty check only the attributes on that one property
            // of the model.
            var vc = new ValidationContext(Model) { MemberName = propertyName };
            var results = new List<ValidationResult>();
            Validator.TryValidateProperty(currentValue, vc, results);
            foreach (var result in results)
            {
                AddError(propertyName, DisplayError(result.ErrorMessage));
            }
        }

        private void ValidateCustomErrors(string propertyName, object currentValue)
        {
            var errors = ValidateProperty(propertyName, currentValue);
            if (errors == null) return;
            // Enumerating here is what runs the lazy yield iterator in ValidateProperty.
            foreach (var error in errors)
            {
                AddError(propertyName, DisplayError(error));
            }
        }

        /// <summary>
        /// 显示错误信息
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        private string DisplayError(string error)
        {
            var results = error;
            // Only messages that contain "ContactNumber" and are longer than 25 characters are
            // reshaped; all others pass through unchanged.
            if (error.Contains("ContactNumber") && error.Length > 25)
            {
                if (_copy.GetValue<string>("Language").Equals("en-US"))
                {
                    // Splits on '5'. Exactly two parts give "A 5", a newline, then "B"; for
                    // example, "xx 5 yy" becomes "xx  5", newline, " yy". Any other count keeps
                    // only the text before the first '5'.
                    string[] strs = error.Split('5');
                    results = strs.Length == 2 ? strs[0] + " 5" + Environment.NewLine + strs[1] : strs[0];
                }
                else
                {
                    // Splits on the full-width comma. Three parts give the first part, the comma,
                    // a newline, then the second and third parts joined by the comma; any other
                    // count keeps only the first part.
                    string[] strs = error.Split('，');
                    if (strs.Length == 3) results = strs[0] + '，' + Environment.NewLine + strs[1] + '，' + strs[2];
                    else
                        results = strs[0];
                }

            }
            return results;
        }
    }
}
