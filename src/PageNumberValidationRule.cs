/*
 * Accepts a page number from 1 to PageCount inclusive, given as a uint or as text parsed as one;
 * null, other types, unparsable text and out-of-range numbers fail with one message.
 */
using System.Globalization;
using System.Windows.Controls;

using WinFileSearch.Properties;

namespace WinFileSearch
{
    internal class PageNumberValidationRule : ValidationRule
    {
        /// <summary>
        /// With the default of 0, every number fails, since none is both at least 1 and at most 0.
        /// </summary>
        public uint PageCount
        {
            get;
            set;
        }

        public PageNumberValidationRule() : base()
        {
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value is null)
            {
                return new ValidationResult(false, $"{Resources.PageNumberValidationRule_InvalidPageNumber}");
            }

            uint pageNumber;
            if (value is uint number)
            {
                pageNumber = number;
            }
            else if (value is not string text || !uint.TryParse(text, out pageNumber))
            {
                return new ValidationResult(false, $"{Resources.PageNumberValidationRule_InvalidPageNumber}");
            }

            if (pageNumber < 1 || pageNumber > this.PageCount)
            {
                return new ValidationResult(false, $"{Resources.PageNumberValidationRule_InvalidPageNumber}");
            }

            return new ValidationResult(true, null);
        }
    }
}
