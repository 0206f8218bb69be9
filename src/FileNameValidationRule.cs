/*
 * Rejects text that contains any character Path.GetInvalidFileNameChars returns; null and empty
 * text pass, and a non-string value fails, with both failures using one message.
 */
using System.Globalization;
using System.IO;
using System.Windows.Controls;

using WinFileSearch.Properties;

namespace WinFileSearch
{
    internal class FileNameValidationRule : ValidationRule
    {
        /// <summary>
        /// Fetched once and shared by every instance instead of per call.
        /// </summary>
        private static readonly char[] _InvalidFileNameChars = Path.GetInvalidFileNameChars();

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value is null)
            {
                return new ValidationResult(true, null);
            }

            if (value is not string timeOfDay)
            {
                return new ValidationResult(false, $"{Resources.TimeOfDayValidationRule_InvalidFileName}");
            }

            // Spaces are not in the set, so whitespace-only text passes.
            if (!string.IsNullOrEmpty(timeOfDay) && (timeOfDay.IndexOfAny(_InvalidFileNameChars) != -1))
            {
                return new ValidationResult(false, $"{Resources.TimeOfDayValidationRule_InvalidFileName}");
            }

            return new ValidationResult(true, null);
        }
    }
}
