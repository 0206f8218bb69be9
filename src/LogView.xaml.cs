/*
 * Shows the log as a paged DataGrid of 100 entries per page. Every entry is kept in AllLogEntries,
 * and only the current page's matching entries are copied into the bound collection. Changing
 * CurrentPageNumber runs CurrentPageChanged, which updates the pager buttons and rebuilds the page
 * with ReinitPage. Add, Refresh, delete and sorting all go through that path or refill the page
 * directly. The filters take effect only when Refresh is clicked or a page is rebuilt. The pager
 * row stays at zero height while there is one page.
 */
using System.Collections;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.Logging;
using WinFileSearch.Interfaces;
using WinFileSearch.ViewModels;

namespace WinFileSearch {
  /// <summary>
  /// Interaction logic for LogView.xaml
  /// </summary>
  public partial class LogView : Grid, INotifyPropertyChanged {
    /// <summary>
    /// The default is one page, and bindings to the property are two-way unless stated otherwise.
    /// </summary>
    public static readonly DependencyProperty PageCountProperty = DependencyProperty.Register(nameof(PageCount), typeof(uint), typeof(LogView), new FrameworkPropertyMetadata(1U, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty CurrentPageNumberProperty = DependencyProperty.Register(nameof(CurrentPageNumber), typeof(uint), typeof(LogView), new UIPropertyMetadata(1U, new PropertyChangedCallback(CurrentPageChanged)));

    /// <summary>
    /// Besides storing the value, the setter updates each PageNumberValidationRule on the
    /// page-number box's binding. This lets typed page numbers be checked against the new count.
    /// </summary>
    internal uint PageCount {
      get { return (uint)GetValue(PageCountProperty); }
      set {
        SetValue(PageCountProperty, value);
        var collection = CurrentPage.GetBindingExpression(TextBox.TextProperty).ParentBinding.ValidationRules;
        foreach (ValidationRule rule in collection) {
          if (rule is PageNumberValidationRule pageNumberRule) pageNumberRule.PageCount = value;
        }
      }
    }

    internal uint CurrentPageNumber {
      get { return (uint)GetValue(CurrentPageNumberProperty); }
      set { SetValue(CurrentPageNumberProperty, value); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Grid row 2 holds the pager; a height of 0 hides it.
    /// </summary>
    private RowDefinition PagerRow { get; init; }

    #region Properties
    public DateTime? StartTime {
      get { return _StartTime; }
      set {
        if (_StartTime != value) {
          _StartTime = value;
          NotifyPropertyChanged();
        }
      }
    }

    public DateTime? EndTime {
      get { return _EndTime; }
      set {
        if (_EndTime != value) {
          _EndTime = value;
          NotifyPropertyChanged();
        }
      }
    }

    public string? SearchString {
      get { return _SearchString; }
      set {
        if (_SearchString != value) {
          _SearchString = value;
          NotifyPropertyChanged();
        }
      }
    }

    public IEnumerable LogEntriesSource { get { return _LogEntriesSource; } }
    #endregion //Properties

    private DateTime? _StartTime;  // Используется при фильтрации. Вывод только тех записей лога, которые позже указанной даты
    private DateTime? _EndTime;    // Используется при фильтрации. Вывод только тех записей лога, которые раньше указанной даты
    private string? _SearchString;

    /// <summary>
    /// Add and the delete refill use the literal 100 in place of this value, so the two must stay
    /// equal.
    /// </summary>
    private readonly uint PageSize = 100U;
    private readonly List<LogEntry> AllLogEntries = new(100);
    private LogEntry? _LastEntry = null;
    private string? _LastEntryMessage = null;
    private int _LastEntryRepeatCount = 0;
    internal readonly LogEntryCollection _LogEntriesSource = new();
    private readonly int PagerHeight = 28;

    public LogView() {
      InitializeComponent();
      this.PageCount = 1;
      this.CurrentPageNumber = 1U;
      PagerRow = LogViewGrid.RowDefinitions[2];
    }

    /// <summary>
    /// An entry with the same level and original text as the previous one is not stored again.
    /// Instead, the stored entry's message gets a repeat count: a second "X" turns it into "X (1)",
    /// a third into "X (2)". The displayed message of the stored entry is returned.
    /// </summary>
    internal string Add(LogEntry logEntry) {
      if ((_LastEntry != null) && (_LastEntry.Level == logEntry.Level) && _LastEntryMessage == logEntry.Message) {
        _LastEntry.Message = _LastEntryMessage + $" ({++_LastEntryRepeatCount})";
        return _LastEntry.Message;
      }
      else {
        AllLogEntries.Add(logEntry);
        _LastEntryMessage = logEntry.Message;
        _LastEntry = logEntry;
        _LastEntryRepeatCount = 0;
      }
      // New entries appear at once only while the last page is shown. On other pages they are only
      // stored.
      if (CurrentPageNumber == PageCount) {
        if (logEntry.IsExcluded(SearchString, _StartTime, _EndTime)) return _LastEntry.Message;

        // When the visible last page is full, a page is added and the view moves to it. Setting
        // CurrentPageNumber runs CurrentPageChanged, and its ReinitPage loads the new entry from
        // AllLogEntries. That is why the entry is not added here.
        if (_LogEntriesSource.Count == 100)
        {
          PageCount++;
          if (PagerRow.Height.Value == 0) PagerRow.Height = new GridLength(PagerHeight);
          CurrentPageNumber = PageCount;
        }
        else _LogEntriesSource.Add(logEntry);
      }
      return _LastEntry.Message;
    }

    private void ContextMenu_ContextMenuOpening(object sender, ContextMenuEventArgs e) {
      // The menu opens only when right-clicking inside a data grid cell.
      if (e.OriginalSource is not FrameworkElement element || !Utilities.IsInDataGridCell(element))
        e.Handled = true;
    }

    private void LogView_DeleteEntriesMenuClick(object sender, RoutedEventArgs e) {
      // The selection is copied to a list first, because removing items from the bound collection
      // changes SelectedItems during the loop.
      foreach (LogEntry logEntry in LogEntries.SelectedItems.Cast<LogEntry>().ToList()) {
        AllLogEntries.Remove(logEntry);
        _LogEntriesSource.Remove(logEntry);
        if (logEntry == _LastEntry) {
          _LastEntry = null;
          _LastEntryMessage = null;
          _LastEntryRepeatCount = 0;
        }
      }

      // On the last page nothing follows, so the page just shrinks.
      if (CurrentPageNumber == PageCount) return;

      // The page is refilled from the entries that follow it in the unfiltered list. For example,
      // on page 2 with 97 rows left, it takes AllLogEntries[297], [298] and [299], or stops at the
      // list's end.
      uint index = (CurrentPageNumber - 1) * this.PageSize;
      while (_LogEntriesSource.Count < 100) {
        long next = index + _LogEntriesSource.Count;
        if (next >= AllLogEntries.Count) break;
        _LogEntriesSource.Add(AllLogEntries[Convert.ToInt32(next)]);
      }
    }

    /// <summary>
    /// Recounts the entries that pass the filters and returns to page 1. For example, 250 matching
    /// entries give (250 + 99) / 100 = 3 pages, and none give the one empty page.
    /// </summary>
    private void RefreshBtn_Click(object sender, RoutedEventArgs e) {
      //  Расчет количества необходимых страниц с логом
      PageCount = Math.Max(1U, Convert.ToUInt32((AllLogEntries.Count(c => !c.IsExcluded(SearchString, StartTime, EndTime)) + this.PageSize - 1) / this.PageSize));

      // The pager row is shown only when there is more than one page.
      if (PageCount == 1) {
        if (PagerRow.Height.Value > 0) PagerRow.Height = new GridLength(0);
      }
      else if (PageCount > 1) {
        if (PagerRow.Height.Value == 0) PagerRow.Height = new GridLength(PagerHeight);
      }

      // If the page number changes, CurrentPageChanged reloads page 1 and sets the buttons.
      _LogEntriesSource.Clear();
      //  Сброс на первую страницу
      if (CurrentPageNumber != 1) { CurrentPageNumber = 1; }
      else {
        // Staying on page 1 runs no page change, so the pager buttons follow the new count here.
        NextPageBtn.IsEnabled = LastPageBtn.IsEnabled = 1 < PageCount;
        ReinitPage(1);
      }
    }

    protected void NotifyPropertyChanged([CallerMemberName] string? propertyName = null) {
      this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void FirstPageBtn_Click(object sender, RoutedEventArgs e) {
      CurrentPageNumber = 1;
    }

    private void PrevPageBtn_Click(object sender, RoutedEventArgs e) {
      if (CurrentPageNumber > 1) {
        CurrentPageNumber--;
      }
    }

    private void NextPageBtn_Click(object sender, RoutedEventArgs e) {
      if (CurrentPageNumber < PageCount) {
        CurrentPageNumber++;
      }
    }

    private void LastPageBtn_Click(object sender, RoutedEventArgs e) {
      CurrentPageNumber = PageCount;
    }

    private void LogEntries_Sorting(object sender, DataGridSortingEventArgs e) {
      // With one page, the DataGrid's own sort of the bound collection is enough. With more pages,
      // the full list is sorted and the current page rebuilt.
      if (PageCount == 1) return;
      string header = e.Column.Header.ToString();
      if (header == Properties.Resources.LogView_Location) {
        // The column's SortDirection is still the one before this click. So none or descending
        // leads to an ascending sort, and ascending leads to descending.
        if (!e.Column.SortDirection.HasValue || (e.Column.SortDirection.Value == System.ComponentModel.ListSortDirection.Descending)) {
          AllLogEntries.Sort(LogEntry.LocationAscComparer);
          ReinitPage(CurrentPageNumber);
        }
        else {
          AllLogEntries.Sort(LogEntry.LocationDescComparer);
          ReinitPage(CurrentPageNumber);
        }
      }
      else if (header == Properties.Resources.LogView_Time) {
        if (!e.Column.SortDirection.HasValue || (e.Column.SortDirection.Value == System.ComponentModel.ListSortDirection.Descending)) {
          AllLogEntries.Sort(LogEntry.TimeAscComparer);
          ReinitPage(CurrentPageNumber);
        }
        else {
          AllLogEntries.Sort(LogEntry.TimeDescComparer);
          ReinitPage(CurrentPageNumber);
        }
      }
      else if (header == Properties.Resources.LogView_Message) {
        if (!e.Column.SortDirection.HasValue || (e.Column.SortDirection.Value == System.ComponentModel.ListSortDirection.Descending)) {
          AllLogEntries.Sort(LogEntry.MessageAscComparer);
          ReinitPage(CurrentPageNumber);
        }
        else {
          AllLogEntries.Sort(LogEntry.MessageDescComparer);
          ReinitPage(CurrentPageNumber);
        }
      }
    }

    private static void CurrentPageChanged(object sender, DependencyPropertyChangedEventArgs e) {
      uint currentValue;
      if (e.NewValue is uint value) {
        currentValue = value;
      } else return;

      if (sender is not LogView logView) return;

      // Button states follow the new page. First and Previous are enabled above page 1, and Next
      // and Last below the last page.
      logView.FirstPageBtn.IsEnabled = logView.PrevPageBtn.IsEnabled = currentValue > 1;
      logView.NextPageBtn.IsEnabled = logView.LastPageBtn.IsEnabled = currentValue < logView.PageCount;
      if (e.OldValue is uint oldValue)
        if (oldValue != currentValue)
          logView.ReinitPage(currentValue);
    }

    /// <summary>
    /// The page is rebuilt from AllLogEntries.
    /// </summary>
    private void ReinitPage(uint pageNumber) {
      _LogEntriesSource.Clear();
      uint index = (pageNumber - 1) * this.PageSize;
      // With no filters, entries are taken by index. Page 3 of 250 entries takes indexes 200 to
      // 249.
      if (string.IsNullOrEmpty(SearchString) && !StartTime.HasValue && !EndTime.HasValue) {
        long count = Math.Min(index + this.PageSize, AllLogEntries.Count);
        for (uint i = index; i < count; i++)
          _LogEntriesSource.Add(AllLogEntries[Convert.ToInt32(i)]);
      }
      else {
        // With a filter active, the first (pageNumber - 1) × 100 matching entries are skipped. Up
        // to the next 100 are taken, and the loop stops once that many have been passed.
        uint takenCount = 0;
        uint maxCount = index + this.PageSize;
        foreach (LogEntry entry in AllLogEntries.Where(e => !e.IsExcluded(SearchString, StartTime, EndTime))) {
          if (takenCount < index)
            takenCount++;
          else if (takenCount >= maxCount)
            break;
          else {
            _LogEntriesSource.Add(entry);
            takenCount++;
          }
        }
      }
    }
  }
}
