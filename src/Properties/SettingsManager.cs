/*
 * Stores a settings object of type T as JSON in a file inside the current user's roaming
 * application-data folder, and loads it back on request.
 */
using System;
using System.IO;
using System.Text.Json;

namespace WinFileSearch.Properties;

internal class SettingsManager<T>
    where T : class
{
    private readonly string _filePath;

    public SettingsManager(string fileName)
    {
        _filePath = GetLocalFilePath(fileName);
    }

    /// <summary>
    /// No directory is created here, and File.WriteAllText requires the folder part of the combined
    /// path to exist.
    /// </summary>
    private static string GetLocalFilePath(string fileName)
    {
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            fileName);
        
        return path;
    }

    public T? LoadSettings()
    {
        // A missing file yields null rather than a default instance, so callers supply their own
        // defaults.
        if (!File.Exists(_filePath))
        {
            return null;
        }

        var json = File.ReadAllText(_filePath);
        // Returns null for the JSON literal null and throws JsonException on malformed text;
        // neither case is caught here.
        var settings = JsonSerializer.Deserialize<T>(json);

        return settings;
    }

    public void SaveSettings(T settings)
    {
        var json = JsonSerializer.Serialize(settings);
        // Overwrites any existing file in full.
        File.WriteAllText(_filePath, json);
    }
}
