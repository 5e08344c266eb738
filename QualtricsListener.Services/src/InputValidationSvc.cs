/*
 * Stateless input checks that return already-completed tasks. They cover an exact-format date
 * parse, a test that a string contains no angle brackets, and a start/end date span test. The span
 * test reports a display message through a ref parameter, and GetDayDisplay builds that message in
 * days, months or years.
 */
using System;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

using Object = System.Object;
using JsonSerializerOptions = System.Text.Json.JsonSerializerOptions;
using System.Globalization;

namespace QualtricsListener.Services
{
    public class InputValidationSvc
    {
        //Keep the service functions for checking the date
        public Task<Boolean> IsDateValid(String datestring, String format)
        {
            Boolean valid = true;

            DateTime result;
            // The parse uses the invariant culture with no style allowances, so the text must
            // match the format exactly. With format yyyy-MM-dd, a single-digit month or day
            // without a leading zero fails.
            if (!DateTime.TryParseExact(datestring, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
            {
                valid = false;
            }

            return Task.FromResult(valid);
        }

        public Task<Boolean> IsTagFree(String instring)
        {
            // The pattern also matches an empty string, so empty input returns true. Regex.IsMatch
            // throws ArgumentNullException for null input.
            Regex regex = new Regex(@"^[^<>]*$");
            return Task.FromResult(regex.IsMatch(instring));
        }

        //Internal function to literally validate the range
        public Task<Boolean> IsDateRangeValid(String startdate, String enddate, int mindayspan, int maxdayspan, ref String msg)
        {
            //if failure, send back a result
            DateTime date1;

            Boolean valid = true;

            try
            {
                // DateTime.Parse uses the current culture, unlike the exact invariant parse in
                // IsDateValid.
                date1 = DateTime.Parse(startdate);
                // TotalDays keeps fractions, so an end 36 hours after the start gives 1.5.
                double days = (DateTime.Parse(enddate) - date1).TotalDays;

                // A negative span passes its own negative day count, which makes GetDayDisplay
                // return "Range: End > Start". A short positive span reports the minimum instead.
                // Both checks run, and a later failure overwrites msg.
                if (days < mindayspan)
                {
                    if(days < 0)
                    {
                        msg = GetDayDisplay(days, "minimum");
                    }
                    else
                    {
                        msg = GetDayDisplay(mindayspan, "minimum");
                    }
                    valid = false;
                }

                if (days > maxdayspan)
                {
                    // Example with min 1, max 30 and a span of 45 days: msg becomes "Range: 30 day
                    // maximum".
                    msg = GetDayDisplay(maxdayspan, "maximum");
                    valid = false;
                }

                return Task.FromResult(valid);
            }
            catch
            {
                // Any parse failure, including null text, lands here.
                msg = "Invalid Dates";
                valid = false;
                return Task.FromResult(valid);
            }
            
        }

        /// <summary>
        /// Under 365 days, the value is shown as days. Under 1825, it is divided by 30 and shown as
        /// months. Otherwise it is divided by 365 and shown as years. For example, 400 becomes 13
        /// month and 2000 becomes 5 year. Convert.ToInt32 rounds halves to even, and n0 adds group
        /// separators.
        /// </summary>
        private string GetDayDisplay(double days, string minmax)
        {
            if (days <= 0)
                return "Range: End > Start";

            if (days < 365)
                return "Range: " + Convert.ToInt32(days).ToString("n0") + " day " + minmax;

            if (days < 1825)
                return "Range: " + Convert.ToInt32(Math.Round(days / 30)).ToString("n0") + " month " + minmax;

            return "Range: " + Convert.ToInt32(Math.Round(days / 365)).ToString("n0") + " year " + minmax;
        }
    }
}
