using System.Collections.ObjectModel;

using WinFileSearch.Components;

namespace WinFileSearch.ViewModels;

/// <summary>
/// 로그 항목 컬렉션
/// </summary>
internal class LogEntryCollection : ObservableCollection<LogEntry>
{
	/// <summary>
	/// 로그 항목 컬렉션
	/// </summary>
	public LogEntryCollection()
	{
	}
}
