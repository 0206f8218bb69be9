/*
 * Validates a proposed new folder name in several steps, each ending in a failure result. A null
 * or blank name is reported as required, and a name with any invalid file name character is
 * refused. The name is then combined with ParentFolderName, or resolved against the current
 * directory when no parent is set, and it fails if that directory already exists. Any exception
 * from building the path is returned as a failure carrying its message, not thrown.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using WinFileSearch.Interfaces;
using WinFileSearch.Models;
using WinFileSearch.Properties;

namespace WinFileSearch.ViewModels;

public class NewFolderValidationRules : ValidationRule
{
    public string ParentFolderName { get; set; }

    public override ValidationResult Validate(object? value, CultureInfo cultureInfo)
    {
        // value cannot be null or WhiteSpace.
        if (value == null)
        {
            return new(false, Resources.NewFolderValidationRules_NameRequired);
        }

        // Trimming means whitespace-only input such as "   " becomes empty and is reported as
        // required.
        var folderName = (value.ToString() ?? string.Empty).Trim();

        if (string.IsNullOrEmpty(folderName))
        {
            return new(false, Resources.NewFolderValidationRules_NameRequired);
        }

        // Check invalid charactor.
        var invalidChars = Path.GetInvalidFileNameChars();
        if (folderName.Any(c => invalidChars.Contains(c)))
        {
            return new(false, Resources.NewFolderValidationRules_InvalidFolderName);
        }

        // The folder which has the folderName is already exists.
        try
        {
            string path;
            if (!string.IsNullOrEmpty(ParentFolderName))
            {
                path = Path.Combine(ParentFolderName, folderName);
            }
            else
            {
                // Without a parent folder, the name resolves against the process's current
                // directory.
                path = Path.GetFullPath(folderName);
            }

            if (Directory.Exists(path))
            {
                return new(false, Resources.NewFolderValidationRules_FolderAlreadyExists);
            }
        }
        catch (Exception ex)
        {
            // Path errors, such as an unsupported format, become a validation message instead of
            // propagating to the binding.
            return new(false, ex.Message);
        }

        return ValidationResult.ValidResult;
    }
}
