/*
 * Wraps DataAnnotations validation. The object overloads validate every attribute on all
 * properties, and the string overload turns the results into error messages. TryValidateProperty
 * checks one property's current value against that member's attributes.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Telvevan.Core.Helpers
{
    public class ModelValidator
    {
        public static bool TryValidate(object @object, out ICollection<ValidationResult> results)
        {
            var context = new ValidationContext(@object, serviceProvider: null, items: null);
            results = new List<ValidationResult>();
            // Passing true checks all property attributes, not just Required.
            // IValidatableObject.Validate runs only if these pass.
            return Validator.TryValidateObject(@object, context, results, true);
        }

        public static bool TryValidate(object @object, out IEnumerable<string> errmsgs)
        {
            ICollection<ValidationResult> results = null;
            bool isValid = ModelValidator.TryValidate(@object, out results);
            errmsgs = results?.Select(r => r.ErrorMessage) ?? Enumerable.Empty<string>();
            return isValid;
        }

        public static bool TryValidateProperty(object @object, string propertyName, out ICollection<ValidationResult> results)
        {
            var context = new ValidationContext(@object);
            context.MemberName = propertyName;
            results = new List<ValidationResult>();
            // The value is read by reflection, and its attributes are found through
            // context.MemberName.
            return Validator.TryValidateProperty(@object.GetType().GetProperty(propertyName).GetValue(@object), context, results);
        }
    }
}
