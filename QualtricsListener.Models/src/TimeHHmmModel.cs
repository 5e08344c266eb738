/*
 * Checks that a value is a 24-hour time written as two-digit hours and minutes, using a regex on
 * the server and data-val attributes for the browser. A null value passes. A regex mismatch
 * returns a format message, and any exception returns a generic time error. The client attributes
 * are added only when their keys are absent.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;

namespace QualtricsListener.Models
{
    /// <summary>
    /// Time hh:mm validation attribute class for inclusion within another
    /// Validation Model. It has both client and server logic.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    public sealed class TimeHHmmModel : ValidationAttribute, IClientModelValidator
    {
        protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
        {
            string message = "";
            bool is_success = true;

            try
            {

                if (value != null)
                {
                    // Hours are 00–19 through [0-1][0-9] or 20–23 through 2[0-3], and minutes are
                    // 00–59. So 23:59 matches, but 24:00, 7:30 (one-digit hour) and 12:60 fail.
                    var regex = @"^([0-1][0-9]|2[0-3]):([0-5][0-9])$";
                    // IgnoreCase changes nothing here because the pattern holds only digits and a
                    // colon.
                    if (!(Regex.Match(value.ToString(), regex, RegexOptions.IgnoreCase).Success))
                    {
                        message = $"Invalid: 24hh:mm";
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

            var errorMessage = $"Invalid: 24hh:mm";
            // The suffix after "data-val-" is the client rule name that carries this message.
            MergeAttribute(context.Attributes, "data-val-time24hhmm", errorMessage);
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
