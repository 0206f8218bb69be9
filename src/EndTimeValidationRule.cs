/*
 * Rejects an end time earlier than StartTime; null input, no StartTime, an equal time, or anything
 * that is neither a DateTime nor a parsable string passes.
 */
using System.Globalization;
using System.Windows.Controls;

using WinFileSearch.Properties;

namespace WinFileSearch
{
    internal class EndTimeValidationRule : ValidationRule
    {
        /// <summary>
        /// While null, nothing is checked.
        /// </summary>
        public DateTime? StartTime
        {
            get;
            set;
        }

        public EndTimeValidationRule() : base()
        {
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value is null || !this.StartTime.HasValue)
            {
                return new ValidationResult(true, null);
            }

            // Strings are parsed with the current culture, not the cultureInfo argument.
            if (value is DateTime time || DateTime.TryParse(value as string, out time))
            {
                if (time < this.StartTime)
                {
                    return new ValidationResult(false, $"{Resources.EndTimeValidationRule_InvalidTime}");
                }
            }

            return new ValidationResult(true, null);
        }
    }
}
