/*
 * Extends the framework's compare-to-another-property validation so that a failed comparison names
 * both properties as the members in error.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;

namespace Telvevan.Core
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class CompareExAttribute : CompareAttribute
    {
        /// <summary>
        /// CallerMemberName makes the compiler supply the name of the property the attribute is
        /// written on, so ThisProperty needs no argument.
        /// </summary>
        public CompareExAttribute(string otherProperty, [CallerMemberName]string thisProperty = null)
            : base(otherProperty)
        {
            ThisProperty = thisProperty;
        }

        public string ThisProperty { get; }

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            var result = base.IsValid(value, validationContext);
            // A null result means success and is passed back unchanged.
            if (result == null) return result;
            return new ValidationResult(result.ErrorMessage, new[] { ThisProperty, OtherProperty });
        }
    }
}
