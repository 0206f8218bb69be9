/*
 * Per-user preferences stored as JSON: scan and preview options, saved network locations, the
 * search date range, date filter and extensions, a trace file path and a log level.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using WinFileSearch.ViewModels;
using WinFileSearch.Requests;

namespace WinFileSearch.Properties;

internal class UserSettings
{
    public bool? IncludePhysicalDiskInfo { get; set; }
    /// <summary>
    /// The initializer makes this true for a new instance, and also after deserializing JSON that
    /// omits the property.
    /// </summary>
    public bool UseScanProgressDlg { get; set; } = true;
    public bool IncludeSystemFiles { get; set; }
    /// <summary>
    /// Init-only and starts as an empty list; System.Text.Json can still set init-only properties
    /// while deserializing.
    /// </summary>
    public List<NetLocationSetting> NetworkLocations { get; init; } = [];
    public DateTime? SearchStartDate { get; set; }
    public DateTime? SearchEndDate { get; set; }
    public DateFilterOption SearchFilter { get; set; }
    public string? SearchExtensions { get; set; }
    public string? TraceFilePath { get; set; }
    public LogLevel? LogLevel { get; set; }
    public bool EnablePreview { get; set; }
}
