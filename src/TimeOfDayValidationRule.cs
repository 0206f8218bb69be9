/*
 * Accepts a time of day given as text or as a DateTime only when it falls on today's date; null
 * and empty text pass, other types fail, and all failures use one message.
 */
using System.Globalization;
using System.Windows.Controls;

using WinFileSearch.Properties;

namespace WinFileSearch
{
    internal class TimeOfDayValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value is null)
            {
                return new ValidationResult(true, null);
            }

            // Read once, so both the parse and the day check use the same date.
            var date = DateTime.Today;
            DateTime time;

            if (value is DateTime tm)
            {
                time = tm;
            }
            else
            {
                if (value is not string timeOfDay)
                {
                    return new ValidationResult(false, $"{Resources.TimeOfDayValidationRule_InvalidTimeOfDay}");
                }

                if (string.IsNullOrEmpty(timeOfDay))
                {
                    return new ValidationResult(true, null);
                }

                // Text is appended to today's short date and parsed in the current culture, so
                // "14:30" becomes today at 14:30 and "25:00" fails.
                if (!DateTime.TryParse(date.ToShortDateString() + " " + timeOfDay, out time))
                {
                    return new ValidationResult(false, $"{Resources.TimeOfDayValidationRule_InvalidTimeOfDay}");
                }
            }

            // Catches DateTime values from other days.
            if (time.Year != date.Year || time.Month != date.Month || time.Day != date.Day)
            {
                return new ValidationResult(false, $"{Resources.TimeOfDayValidationRule_InvalidTimeOfDay}");
            }

            return new ValidationResult(true, null);
        }
    }
}
