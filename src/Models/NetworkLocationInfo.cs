/*
 * Holds the outcome of looking up a network location: either directory information or the
 * exception that prevented it.
 */
using System;
using WinFileSearch.Interfaces;

namespace WinFileSearch.Models
{
	internal class NetworkLocationInfo
	{
		public string NetworkLocation { get; init; }
		public IDirectory? Info { get; init; }
		public Exception? Error { get; init; }

		public NetworkLocationInfo(string networkLocation)
		{
			NetworkLocation = networkLocation;
		}

		/// <summary>
		/// Falls back to a generic message when no error was stored.
		/// </summary>
		internal string GetErrorMessage()
		{
			if (Error != null)
			{
				return GetErrorMessage(Error);
			}
			return $"Directory information is not available for \"{NetworkLocation}\"";
		}

		/// <summary>
		/// Walks the inner-exception chain, putting each outer message on its own line and the
		/// innermost one with its type name, e.g. "A\r\nIOException: B".
		/// </summary>
		private static string GetErrorMessage(Exception error)
		{
			if (error.InnerException != null)
			{
				return $"{error.Message}\r\n{GetErrorMessage(error.InnerException)}";
			}
			return $"{error.GetType().Name}: {error.Message}";
		}
	}
}
