/*
 * Checks a text list of file extensions, split on SearchResultView's separators, trimmed, with
 * empty entries dropped. An entry fails if it holds any character Path treats as invalid in file
 * names, and the message lists every failing entry on its own line. Null and blank text pass; a
 * non-string fails.
 */
using System.Globalization;
using System.IO;
using System.Windows.Controls;

using WinFileSearch.Properties;

namespace WinFileSearch
{
    internal class FileExtensionValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value is null)
            {
                return new ValidationResult(true, null);
            }
            if (value is not string extension)
            {
                return new ValidationResult(false, $"{Resources.FileExtensionValitationRule_InvalidFileExtensions}");
            }
            if (string.IsNullOrWhiteSpace(extension))
            {
                return new ValidationResult(true, null);
            }

            var extensionsList = new List<string>();
            var extensions = extension.Split(SearchResultView.FileExtensionSeparators, StringSplitOptions.RemoveEmptyEntries).Select(e => e.Trim());

            foreach (var ext in extensions)
            {
                string invalidExt;
                // From "*.txt" only the asterisk is dropped, so ".txt" is checked; "*" or "*txt"
                // keep the asterisk, which Windows treats as invalid, and are reported.
                if (ext.StartsWith("*."))
                {
                    invalidExt = ValidateExtension(ext[1..]);
                }
                else
                {
                    invalidExt = ValidateExtension(ext);
                }

                if (!string.IsNullOrEmpty(invalidExt))
                {
                    extensionsList.Add(invalidExt);
                }
            }

            if (extensionsList.Count > 0)
            {
                return new ValidationResult(false, $"{string.Join("\r\n", extensionsList)}");
            }

            return new ValidationResult(true, null);
        }

        /// <summary>
        /// Returns the message for a bad entry, or null when it passes; an empty entry passes.
        /// </summary>
        private static string ValidateExtension(string ext)
        {
            if (ext.Any(c => Path.GetInvalidFileNameChars().Contains(c)))
            {
                return $"{Resources.InvalidFileExt} \"{ext}\"";
            }

            return null;
        }
    }
}
