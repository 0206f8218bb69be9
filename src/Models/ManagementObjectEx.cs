/*
 * Flattens a WMI object's properties into a name-to-text dictionary for display.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace WinFileSearch.Models
{
	internal static class ManagementObjectEx
	{
		/// <summary>
		/// Skips excluded names. A scalar becomes its ToString text, a null array becomes null, and
		/// an array becomes its items joined by commas.
		/// </summary>
		public static Dictionary<string, string?> GetProperties(this ManagementObject managementObject,
			IReadOnlySet<string>? excludedProperties)
		{
			var results = new Dictionary<string, string?>();
			foreach (var property in managementObject.Properties)
			{
				if (excludedProperties != null && excludedProperties.Contains(property.Name))
				{
					continue;
				}

				if (!property.IsArray)
				{
					results.Add(property.Name, property.Value?.ToString()!);
				}
				else if (property.Value is null)
				{
					results.Add(property.Name, null);
				}
				else
				{
					results.Add(property.Name,
						string.Join(",", ((System.Array)property.Value)
							.Cast<object>()
							.Select(item => item?.ToString())));
				}
			}
			return results;
		}
	}
}
