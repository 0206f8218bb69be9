/*
 * Rejects a start time later than EndTime; null input, no EndTime, an equal time, or anything that
 * is neither a DateTime nor a parsable string passes.
 */
using System.Globalization;
using System.Windows.Controls;

using WinFileSearch.Properties;

namespace WinFileSearch
{
    internal class StartTimeValidationRule : ValidationRule
    {
        /// <summary>
        /// While null, nothing is checked.
        /// </summary>
        public DateTime? EndTime
        {
            get;
            set;
        }

        public StartTimeValidationRule() : base()
        {
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value is null || !this.EndTime.HasValue)
            {
                return new ValidationResult(true, null);
            }

            // Strings are parsed with the current culture, not the cultureInfo argument.
            if (value is DateTime time || DateTime.TryParse(value as string, out time))
            {
                if (time > this.EndTime)
                {
                    return new ValidationResult(false, $"{Resources.StartTimeValidationRule_InvalidTime}");
                }
            }

            return new ValidationResult(true, null);
        }
    }
}
