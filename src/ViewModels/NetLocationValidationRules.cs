/*
 * Validates a bound value as a network path: null fails with a required message, text that does
 * not match the pattern fails with an invalid-path message, and anything else passes.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using WinFileSearch.Properties;

namespace WinFileSearch.ViewModels;

internal class NetLocationValidationRules : ValidationRule
{
	/// <summary>
	/// Needs two leading backslashes and a host, then one or more backslash-separated segments,
	/// each optionally ending in $; "\\server\share" matches.
	/// </summary>
	public const string NetPathPattern = @"^\\{2}[(\w|\.)-]+(\\{1}(([\w-][\w-\s]*[\w-]+[$$]?)|([\w-][$$]?$)))+";

	public override ValidationResult Validate(object? value, CultureInfo cultureInfo)
	{
		if (value != null)
		{
			if (!IsValidNetLocation(value.ToString() ?? string.Empty))
			{
				return new(false, Resources.InvalidNetPath);
			}
		}
		else
		{
			return new(false, Resources.NetPathRequired);
		}
		return new(true, null);
	}

	/// <summary>
	/// Returns whether the path matches a network location.
	/// </summary>
	public static bool IsValidNetLocation(string path)
	{
		return Regex.IsMatch(path, NetPathPattern);
	}
}
