/*
 * Round-trips UserSettings through a SettingsManager backed by a JSON file, checking that the log
 * level, extensions, date filter and network locations survive a save and load.
 */
using Microsoft.Extensions.Logging;
using WinFileSearch.Properties;
using WinFileSearch.Requests;
using WinFileSearch.ViewModels;
using Xunit;

namespace WinFileSearch.Tests
{
	public class SettingsTests
	{
		[Fact]
		public void SavedSettingsLoadBack()
		{
			// A fresh GUID keeps test runs from reading each other's file. The finally block
			// deletes it from the roaming application-data folder, where the manager is expected
			// to write it.
			var fileName = $"WinFileSearch.Tests.{Guid.NewGuid():N}.json";
			var manager = new SettingsManager<UserSettings>(fileName);
			try
			{
				// No file exists yet, so LoadSettings is expected to return null rather than
				// default settings.
				Assert.Null(manager.LoadSettings());
				var settings = new UserSettings { LogLevel = LogLevel.Warning, SearchExtensions = "*.txt", SearchFilter = DateFilterOption.ByCreatedDate };
				settings.NetworkLocations.Add(new NetLocationSetting { Path = @"\\server\share", Notes = "backup" });

				manager.SaveSettings(settings);
				var loaded = manager.LoadSettings()!;

				Assert.Equal(LogLevel.Warning, loaded.LogLevel);
				Assert.Equal("*.txt", loaded.SearchExtensions);
				Assert.Equal(DateFilterOption.ByCreatedDate, loaded.SearchFilter);
				Assert.Equal(@"\\server\share", Assert.Single(loaded.NetworkLocations).Path);
			}
			finally
			{
				File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), fileName));
			}
		}
	}
}
