/*
 * Checks that a property value is a month/day/year date, on the server by exact parsing and in the
 * browser through unobtrusive-validation data attributes. IsValid treats null as valid, parses the
 * value's string form, and turns a parse failure or any thrown exception into a ValidationResult
 * carrying a message. AddValidation writes the client attributes through MergeAttribute, which
 * never overwrites a key that is already present.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;

namespace QualtricsListener.Models
{
    /// <summary>
    /// Date MM/dd/YYYY validation attribute class for inclusion within another
    /// Validation Model. It has both client and server logic.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    public sealed class DateMMddyyyyModel : ValidationAttribute, IClientModelValidator
    {
        protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
        {
            string message = "";
            bool is_success = true;

            try
            {
                DateTime result;
                // Null counts as valid, so this attribute by itself never rejects a missing value.
                if (value != null)
                {
                    // Only month/day/year passes (one or two digits for month and day), read the
                    // same way under any culture.
                    if (!DateTime.TryParseExact(value.ToString(), "M/d/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
                    {
                        message = $"Invalid: mm/dd/yyyy";
                        is_success = false;
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, for example from the value's ToString, is reported as this
                // generic message instead of propagating to the caller.
                message = $"Date Validation Error";
                is_success = false;
            }

            if (!is_success)
            {
                return new ValidationResult(message);
            }

            return ValidationResult.Success;
        }

        public void AddValidation(ClientModelValidationContext context)
        {
            MergeAttribute(context.Attributes, "data-val", "true");

            var errorMessage = $"Invalid: mm/dd/yyyy";
            // The text after "data-val-" names the client rule, and its message matches the
            // server's format error.
            MergeAttribute(context.Attributes, "data-val-datemmddyyyy", errorMessage);
        }

        private bool MergeAttribute(IDictionary<string, string> attributes, string key, string value)
        {
            // An existing key keeps its current value and false is returned; only new keys are
            // added.
            if (attributes.ContainsKey(key))
            {
                return false;
            }
            attributes.Add(key, value);
            return true;
        }
    }

}
