/*
 * Holds one log message with its level, creation time, optional tag and display colour. It can
 * test itself against a text filter and time bounds. It also exposes shared comparers for sorting
 * lists of entries by time, tag or message in either direction.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Extensions.Logging;

#pragma warning disable CA1416

namespace WinFileSearch {
  internal class LogEntry {
    public LogLevel Level { get; init; }
    public DateTime Time { get; init; }
    public string Message { get; set; }
    public string? Tag { get; init; }
    public Brush TextColor { get; init; }

    /// <summary>
    /// The time is taken from the local clock when the entry is created. The colour depends on the
    /// level: Warning is orange; Trace, Debug and Information use the default Control foreground;
    /// Error, Critical and None are red.
    /// </summary>
    public LogEntry(string message, LogLevel level) {
      this.Level = level;
      this.Time = DateTime.Now;
      this.Message = message;

      if (level == LogLevel.Warning)
        TextColor = Brushes.Orange;
      else if (level < LogLevel.Error)
        TextColor = Control.ForegroundProperty.DefaultMetadata.DefaultValue as Brush;
      else TextColor = Brushes.Red;
    }

    /// <summary>
    /// An empty or null search string means no text filter. The text match ignores case. Comparing
    /// Time with a null bound yields false, so a missing start or end time excludes nothing. For
    /// example, with startTime at 10:00 and no endTime, an entry made at 09:59 is excluded.
    /// </summary>
    public bool IsExcluded(string? searchString, DateTime? startTime, DateTime? endTime) {
      if (!string.IsNullOrEmpty(searchString) && !Message.Contains(searchString, StringComparison.OrdinalIgnoreCase)) return true;
      if (Time < startTime) return true;
      if (Time > endTime) return true;
      return false;
    }

    #region Comparer Classes
    private class TimeAscendingComparer : System.Collections.Generic.IComparer<LogEntry> {
      public int Compare(LogEntry? x, LogEntry? y) {
        // A null entry sorts before any non-null entry here. In the descending comparers it sorts
        // after one.
        if (x == null && y == null) return 0;
        if (x == null) return -1;
        if (y == null) return 1;

        return x.Time.CompareTo(y.Time);
      }
    }

    private class TimeDescendingComparer : System.Collections.Generic.IComparer<LogEntry> {
      public int Compare(LogEntry? x, LogEntry? y) {
        if (x == null && y == null) return 0;
        if (y == null) return -1;
        if (x == null) return 1;

        return y.Time.CompareTo(x.Time);
      }
    }

    private class LocationAscendingComparer : System.Collections.Generic.IComparer<LogEntry> {
      public int Compare(LogEntry? x, LogEntry? y) {
        // An entry with a null Tag counts the same as a null entry. In both location comparers,
        // untagged entries come before tagged ones.
        if (x?.Tag == null && y?.Tag == null) return 0;
        if (x?.Tag == null) return -1;
        if (y?.Tag == null) return 1;

        return x.Tag.CompareTo(y.Tag);
      }
    }

    private class LocationDescendingComparer : System.Collections.Generic.IComparer<LogEntry> {
      public int Compare(LogEntry? x, LogEntry? y) {
        if (x?.Tag == null && y?.Tag == null) return 0;
        if (y?.Tag == null) return 1;
        if (x?.Tag == null) return -1;

        return y.Tag.CompareTo(x.Tag);
      }
    }

    private class MessageAscendingComparer : System.Collections.Generic.IComparer<LogEntry> {
      public int Compare(LogEntry? x, LogEntry? y) {
        if (x == null && y == null) return 0;
        if (x == null) return -1;
        if (y == null) return 1;

        // string.CompareTo uses the current culture's ordering, not ordinal comparison.
        return x.Message.CompareTo(y.Message);
      }
    }

    private class MessageDescendingComparer : System.Collections.Generic.IComparer<LogEntry> {
      public int Compare(LogEntry? x, LogEntry? y) {
        if (x == null && y == null) return 0;
        if (y == null) return 1;
        if (x == null) return -1;

        return y.Message.CompareTo(x.Message);
      }
    }
    #endregion //Comparer Classes

    /// <summary>
    /// These instances are stateless, so one shared instance of each can serve every sort.
    /// </summary>
    public static readonly System.Collections.Generic.IComparer<LogEntry> TimeAscComparer = new TimeAscendingComparer();
    public static readonly System.Collections.Generic.IComparer<LogEntry> TimeDescComparer = new TimeDescendingComparer();
    public static readonly System.Collections.Generic.IComparer<LogEntry> LocationAscComparer = new LocationAscendingComparer();
    public static readonly System.Collections.Generic.IComparer<LogEntry> LocationDescComparer = new LocationDescendingComparer();
    public static readonly System.Collections.Generic.IComparer<LogEntry> MessageAscComparer = new MessageAscendingComparer();
    public static readonly System.Collections.Generic.IComparer<LogEntry> MessageDescComparer = new MessageDescendingComparer();
  }
}
