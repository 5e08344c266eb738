/*
 * Checks that a value is a 12-hour time with minutes and an am/pm marker, using a regex on the
 * server and data-val attributes for the browser. A null value passes. A mismatch returns a format
 * message, and any exception returns a generic time error. The client attributes are merged
 * without replacing keys already present.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;

namespace QualtricsListener.Models
{
    /// <summary>
    /// Time hh:mm am/pm validation attribute class for inclusion within another
    /// Validation Model. It has both client and server logic.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    public sealed class TimehhmmttModel : ValidationAttribute, IClientModelValidator
    {
        protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
        {
            string message = "";
            bool is_success = true;

            try
            {

                if (value != null)
                {
                    // The hour is 1–9 with an optional leading zero, or 10–12. Minutes are 00–59,
                    // followed by one optional space and then am or pm. So 9:05pm and 09:05 PM
                    // match, but 13:00 pm, 0:30 am and 9:5 pm fail.
                    var regex = @"^((1[0-2]|0?[1-9]):([0-5][0-9]) ?([AaPp][Mm]))$";
                    // The pattern already spells out both letter cases, so IgnoreCase does not
                    // widen what matches.
                    if (!(Regex.Match(value.ToString(), regex, RegexOptions.IgnoreCase).Success))
                    {
                        message = $"Invalid: hh:mm am/pm";
                        is_success = false;
                    }
                }

            }
            catch (Exception)
            {
                // Any exception, for example from the value's ToString, becomes this generic error
                // instead of propagating.
                message = $"Time Validation Error";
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

            var errorMessage = $"Invalid: hh:mm am/pm";
            // The suffix after "data-val-" is the client rule name that carries this message.
            MergeAttribute(context.Attributes, "data-val-timehhmmtt", errorMessage);
        }

        private bool MergeAttribute(IDictionary<string, string> attributes, string key, string value)
        {
            // An existing key keeps its value and false is returned.
            if (attributes.ContainsKey(key))
            {
                return false;
            }
            attributes.Add(key, value);
            return true;
        }
    }

}
