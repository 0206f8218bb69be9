/*
 * Searches a folder tree on a background worker, filters files by extension, path pattern and date
 * range, and shows the matches one page at a time in a grid. Initialize stores the directory to
 * search. The search button packs the inputs into a SearchRequest and starts the worker.
 * SearchDirectory reports each match, and FileSearchProgressChanged adds it on the UI thread to
 * the full list, and to the visible page while the last page is shown. Changing CurrentPageNumber
 * refills the visible page from the full list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WinFileSearch.Components;
using WinFileSearch.Errors;
using WinFileSearch.Interfaces;
using WinFileSearch.Models;
using WinFileSearch.Requests;
using WinFileSearch.ViewModels;
using FileInfo = System.IO.FileInfo;
using Utilities = WinFileSearch.ViewModels.Utilities;

namespace WinFileSearch
{
    /// <summary>
    /// Interaction logic for SearchResultView.xaml
    /// </summary>
    public partial class SearchResultView : Grid, INotifyPropertyChanged
    {
        /// <summary>
        /// Two-way by default with an empty initial value. SearchResults_SetFilters writes
        /// glob-style patterns into it, and SearchBtn_Click copies it into each SearchRequest.
        /// </summary>
        public static readonly DependencyProperty FilterStringProperty = DependencyProperty.Register(
            nameof(FilterString), typeof(string), typeof(SearchResultView),
            new FrameworkPropertyMetadata(string.Empty)
            {
                BindsTwoWayByDefault = true
            });

        /// <summary>
        /// Starts at 1 so that an empty result set still counts as one page. The CurrentPageNumber
        /// callback reads it to decide whether the Next and Last buttons are enabled.
        /// </summary>
        public static readonly DependencyProperty PageCountProperty = DependencyProperty.Register(
            nameof(PageCount), typeof(uint), typeof(SearchResultView),
            new FrameworkPropertyMetadata(1U)
            {
                BindsTwoWayByDefault = true
            });

        /// <summary>
        /// CurrentPageChanged runs on every change of this value, including the changes made while
        /// results stream in.
        /// </summary>
        public static readonly DependencyProperty CurrentPageNumberProperty = DependencyProperty.Register(
            nameof(CurrentPageNumber), typeof(uint), typeof(SearchResultView),
            new UIPropertyMetadata(1U, CurrentPageChanged));

        public event PropertyChangedEventHandler PropertyChanged;

        #region Fields

        /// <summary>
        /// Height given to the pager row once a second page exists. The row stays at height 0 while
        /// everything fits on one page.
        /// </summary>
        private const uint PagerHeight = 28U;
        /// <summary>
        /// Number of results per page. It is used both to slice AllFileListItems and to decide when
        /// a new page is started.
        /// </summary>
        private const uint PageSize = 100U;
        /// <summary>
        /// Wait passed to BackgroundWorkerEx each time Initialize cancels a running search.
        /// </summary>
        private const int CancelWaitTimeInMs = 1000;

        private DateTime? _StartTime = null;
        private DateTime? _EndTime = null;
        private DateFilterOption _DateTimeFilterOption = DateFilterOption.ByCreatedDate;

        /// <summary>
        /// The directory the worker searches. FileSearchDoWork reads it on the worker thread, so it
        /// must be set through Initialize before a search starts.
        /// </summary>
        private IDirectory Directory = null;
        /// <summary>
        /// Compared case-insensitively, so entries that differ only in case collapse into one.
        /// </summary>
        private HashSet<string> _FileExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private FileInfo _TempFileInfo;
        private const double PREVIEW_OFFSET_X = 10;

        /// <summary>
        /// The rows currently shown in the grid: one page sliced out of AllFileListItems.
        /// </summary>
        internal readonly FileListItemCollection _FileListItemsSource = new FileListItemCollection();
        /// <summary>
        /// Every result of the current search, in the current sort order. The capacity is only an
        /// initial hint of one page.
        /// </summary>
        internal readonly List<FileListItem> AllFileListItems = new List<FileListItem>(Convert.ToInt32(PageSize));

        /// <summary>
        /// Cancellation and progress are both turned on: SearchBtn_Click and Initialize call
        /// CancelAsync, and each match travels through ReportProgress.
        /// </summary>
        private readonly BackgroundWorker FileSearcher = new() { WorkerSupportsCancellation = true, WorkerReportsProgress = true };
        /// <summary>
        /// Re-entrancy flag shared by ShowPreviewAsync and ClearPreviewWindows. While it is set,
        /// neither one touches _PreviewWindow, because mouse events keep arriving during the
        /// preview's awaits.
        /// </summary>
        private bool _ProcessingPreview = false;
        private Preview _PreviewWindow = null;

        /// <summary>
        /// Holds the paths of files that currently have a preview open. Entries are added when a
        /// preview starts and removed when it closes or no previewer is found.
        /// </summary>
        private HashSet<string> _DebugPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        #endregion Fields

        #region Properties

        /// <summary>
        /// Setting this also pushes the new count into the PageNumberValidationRule on the
        /// CurrentPage text box binding, so typed page numbers are checked against the real count.
        /// </summary>
        internal uint PageCount
        {
            get => (uint)GetValue(PageCountProperty);
            set
            {
                SetValue(PageCountProperty, value);

                // GetBindingExpression returns null when Text has no binding, so this setter
                // depends on the CurrentPage box being bound in XAML.
                foreach (var rule in CurrentPage.GetBindingExpression(TextBox.TextProperty).ParentBinding.ValidationRules)
                {
                    if (rule is PageNumberValidationRule pageRule)
                        pageRule.PageCount = value;
                }
            }
        }

        internal uint CurrentPageNumber
        {
            get => (uint)GetValue(CurrentPageNumberProperty);
            set => SetValue(CurrentPageNumberProperty, value);
        }

        private RowDefinition PagerRow { get; init; }

        public string FilterString
        {
            get => (string)GetValue(FilterStringProperty);
            set => SetValue(FilterStringProperty, value);
        }

        /// <summary>
        /// When the start changes, the end picker's rule gets the new lower bound, so an end date
        /// earlier than the start is flagged.
        /// </summary>
        public DateTime? StartTime
        {
            get => _StartTime;
            set
            {
                if (_StartTime != value)
                {
                    _StartTime = value;
                    UpdateEndTimeValidation(value);
                    NotifyPropertyChanged(nameof(StartTime));
                }
            }
        }

        /// <summary>
        /// This mirrors StartTime: the new end becomes the upper bound used by the start picker's
        /// validation rule.
        /// </summary>
        public DateTime? EndTime
        {
            get => _EndTime;
            set
            {
                if (_EndTime != value)
                {
                    _EndTime = value;
                    UpdateStartTimeValidation(value);
                    NotifyPropertyChanged(nameof(EndTime));
                }
            }
        }

        /// <summary>
        /// Pairs each date filter mode with its localized label. The keys are the four modes that
        /// SearchDirectory distinguishes.
        /// </summary>
        public IReadOnlyDictionary<DateFilterOption, string> DateTimeFilterOptions { get; init; } = new Dictionary<DateFilterOption, string>
        {
            { DateFilterOption.ByCreatedDate, Properties.Resources.DateSearchRequestFilter_ByCreatedDateOnly },
            { DateFilterOption.ByModifiedDate, Properties.Resources.DateSearchRequestFilter_ByLastModDateOnly },
            { DateFilterOption.ByBothDates, Properties.Resources.DateSearchRequestFilter_ByBothDates },
            { DateFilterOption.ByEitherDate, Properties.Resources.DateSearchRequestFilter_ByEitherDate },
        };

        public DateFilterOption DateTimeFilterOption
        {
            get => _DateTimeFilterOption;
            set
            {
                if (_DateTimeFilterOption != value)
                {
                    _DateTimeFilterOption = value;
                    NotifyPropertyChanged(nameof(DateTimeFilterOption));
                }
            }
        }

        /// <summary>
        /// The getter joins the set with ';'. The setter rebuilds the set only when the joined text
        /// differs from the value given.
        /// </summary>
        public string SearchExtensions
        {
            get
            {
                return string.Join(";", _FileExtensions);
            }
            set
            {
                string currentValue = string.Join(";", this._FileExtensions);

                if (currentValue != value)
                {
                    this._FileExtensions.Clear();

                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        // Splits on ';', ',' or space, turns a leading "*." into "." and trims
                        // other entries. For example, "*.TXT, .txt;*.log" yields .TXT and .log,
                        // because the case-insensitive set drops the second .txt.
                        this._FileExtensions.UnionWith(value.Split(FileExtensionSeparators, StringSplitOptions.RemoveEmptyEntries)
                            .Select(e => e.StartsWith("*.") ? e.Substring(1).Trim() : e.Trim()));
                    }

                    NotifyPropertyChanged(nameof(SearchExtensions));
                }
            }
        }

        /// <summary>
        /// Separators accepted by the SearchExtensions setter. The list is public so other code can
        /// split the same way.
        /// </summary>
        public static readonly char[] FileExtensionSeparators = [';', ',', ' '];
        /// <summary>
        /// Exposes only the current page to the grid, not the full result list.
        /// </summary>
        public IEnumerable FileListItemsSource => _FileListItemsSource;

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Settings are applied right after InitializeComponent because InitUserSettings reaches
        /// into the named pickers and their bindings.
        /// </summary>
        public SearchResultView()
        {
            InitializeComponent();
            InitUserSettings();

            FileSearcher.DoWork += FileSearchDoWork;
            FileSearcher.ProgressChanged += FileSearchProgressChanged;
            FileSearcher.RunWorkerCompleted += FileSearchRunWorkerCompleted;

            // The sixth grid row holds the pager. Its height is switched between 0 and PagerHeight
            // as results pass one page.
            PagerRow = SearchResultViewGrid.RowDefinitions[5];
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Asks the user to confirm, without changing any state, whether the current search or
        /// results may be dropped for a new location. It returns true without asking when the
        /// location and directory are unchanged, and false as soon as either prompt is declined.
        /// </summary>
        internal bool ConfirmInitialize(string location, IDirectory directory)
        {
            bool sameSelection = location == this.SearchedFolder.Text && this.Directory == directory;
            if (sameSelection)
            {
                return true;
            }

            if (FileSearcher.IsBusy &&
                App.Current.ShowMessageBox(string.Format(Properties.Resources.ConfirmCancelDirectorySearch, this.SearchedFolder.Text),
                    Properties.Resources.ConfirmDlgBoxTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return false;
            }

            if (AllFileListItems.Count > 0 &&
                App.Current.ShowMessageBox(string.Format(Properties.Resources.ConfirmClearSearchResults, this.SearchedFolder.Text),
                    Properties.Resources.ConfirmDlgBoxTitle, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Switches the view to a new location: it cancels a running search, clears results and
        /// paging, and stores the directory. It returns false, leaving the old directory in place,
        /// if the user stops waiting for cancellation.
        /// </summary>
        internal bool Initialize(string location, IDirectory directory)
        {
            bool sameSelection = location == SearchedFolder.Text && this.Directory == directory;
            if (sameSelection)
            {
                return true;
            }

            if (FileSearcher.IsBusy)
            {
                // The first wait may end before the worker stops. The loop then keeps asking the
                // user whether to wait another CancelWaitTimeInMs.
                BackgroundWorkerEx.CancelAndWait(FileSearcher, CancelWaitTimeInMs);

                while (!BackgroundWorkerEx.WaitUntilCancelled(FileSearcher, CancelWaitTimeInMs))
                {
                    if (App.Current.ShowMessageBox(string.Format(Properties.Resources.WaitForSearchCancellationToComplete, this.SearchedFolder.Text),
                                                    Properties.Resources.ConfirmDlgBoxTitle,
                                                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    {
                        return false;
                    }
                }
            }

            // The collections, page numbers and pager row are reset together so that no pager
            // remains for results that are gone.
            if (AllFileListItems.Count > 0)
            {
                _FileListItemsSource.Clear();
                AllFileListItems.Clear();
                this.PageCount = 1;
                this.CurrentPageNumber = 1;
                this.PagerRow.Height = new GridLength(0);
            }

            SearchedFolder.Text = location;
            this.Directory = directory;
            // A null directory leaves the search button disabled, which matches the null check in
            // FileSearchDoWork.
            SearchBtn.IsEnabled = directory != null;

            // An empty location shows a grey prompt in the folder box instead of a path. Any
            // non-empty location restores the default Control foreground.
            if (string.IsNullOrEmpty(location))
            {
                SearchedFolder.Foreground = Brushes.DarkGray;
                this.SearchedFolder.Text = Properties.Resources.SearchResultView_SelectFolderPrompt;
            }
            else
            {
                SearchedFolder.Foreground = (Brush)Control.ForegroundProperty.DefaultMetadata.DefaultValue;
            }

            return true;
        }

        /// <summary>
        /// Cancels the menu unless the right-click came from inside a data grid cell. Any open
        /// preview is closed either way.
        /// </summary>
        private void ContextMenu_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (!((e.OriginalSource is FrameworkElement fe) && Utilities.IsInDataGridCell(fe)))
            {
                e.Handled = true;
            }

            ClearPreviewWindows();
        }

        /// <summary>
        /// The validation bounds are set before the pickers receive their saved values, so each
        /// cross-field rule already knows the other date when the values are checked.
        /// </summary>
        private void InitUserSettings()
        {
            var userSettings = App.Current.UserSettings;

            // Each rule gets the opposite bound: the start picker's rule receives the saved end
            // date, and the end picker's rule receives the saved start date.
            this.UpdateStartTimeValidation(userSettings.SearchEndDate);
            this.UpdateEndTimeValidation(userSettings.SearchStartDate);

            StartDateFilters.SelectedDateTime = userSettings.SearchStartDate;
            EndDateFilters.SelectedDateTime = userSettings.SearchEndDate;
            this.DateTimeFilterOption = userSettings.SearchFilter;
            // Null settings fall back to an empty string, which leaves the extension set empty; an
            // empty set means every extension matches in SearchDirectory.
            this.SearchExtensions = userSettings.SearchExtensions ?? string.Empty;
        }

        protected void NotifyPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// One button both starts and cancels a search; its current label decides which.
        /// RunWorkerCompleted restores the search label, and only then can a click start a new run.
        /// </summary>
        private void SearchBtn_Click(object sender, RoutedEventArgs e)
        {
            if (this.SearchBtnText.Text == Properties.Resources.DlgButton_Cancel)
            {
                FileSearcher.CancelAsync();
                return;
            }

            // A search does not start while the extension box or either date picker reports a
            // validation error.
            if (Validation.GetErrors(ExtensionFilters).Count > 0 ||
                Validation.GetErrors(StartDateFilters).Count > 0 ||
                Validation.GetErrors(EndDateFilters).Count > 0)
            {
                return; // There is a problem.
            }

            this.SearchBtnText.Text = Properties.Resources.DlgButton_Cancel;
            this.SearchWaitIcon.Visibility = Visibility.Visible;
            // Old results and paging are cleared before the worker starts, because progress
            // reports begin adding to these lists at once.
            this.AllFileListItems.Clear();
            this._FileListItemsSource.Clear();
            this.PageCount = 1;
            this.CurrentPageNumber = 1;
            this.PagerRow.Height = new GridLength(0);

            // The dates come straight from the pickers. The worker searches the stored Directory,
            // not this folder text.
            FileSearcher.RunWorkerAsync(new SearchRequest(SearchedFolder.Text,
                                                        StartDateFilters.SelectedDateTime,
                                                        EndDateFilters.SelectedDateTime,
                                                        DateTimeFilterOption,
                                                        _FileExtensions) { FilterString = this.FilterString });

            // Settings are saved after the worker starts, so a failed save only shows a message
            // and the search keeps running.
            UpdateUserSearchSettings();
        }

        private void FileExtensionPrompt_MouseDown(object sender, MouseButtonEventArgs e)
        {
            FileExtensionPrompt.ContextMenu.IsOpen = true;
            e.Handled = true;
        }

        private void FilterPrompt_MouseDown(object sender, MouseButtonEventArgs e)
        {
            FilterPrompt.ContextMenu.IsOpen = true;
            e.Handled = true;
        }

        /// <summary>
        /// Previews appear only while the middle button is held. Any other mouse event handled here
        /// closes an open preview. The row is looked up from Source first and OriginalSource
        /// second.
        /// </summary>
        private async void SearchResults_Preview(object sender, MouseEventArgs e)
        {
            if (e.MiddleButton != MouseButtonState.Pressed)
            {
                ClearPreviewWindows();
                return; // Only show preview if user middle-clicks on item.
            }

            if (!Utilities.GetMouseEventRow(e.Source, out DataGridRow row) &&
                !Utilities.GetMouseEventRow(e.OriginalSource, out row))
            {
                ClearPreviewWindows();
                return;
            }

            if (App.Current.UserSettings.EnablePreview && row.Item is FileListItem item)
            {
                await ShowPreviewAsync(item.File, e.GetPosition(Application.Current.MainWindow));
            }
        }

        /// <summary>
        /// Opens a floating preview near the mouse. It reuses the open window for the same file,
        /// replaces it for a different one, and tries a shell preview handler before an image
        /// extractor. The window's left edge is the main window's Left plus the mouse X plus
        /// PREVIEW_OFFSET_X; for example, 200 + 50 + 10 = 260.
        /// </summary>
        private async Task ShowPreviewAsync(IFile file, Point position)
        {
            var left = Application.Current.MainWindow.Left + position.X;
            var top = Application.Current.MainWindow.Top + SystemParameters.WindowCaptionHeight + position.Y;

            // A preview is still being built, so this event is dropped instead of starting a
            // second one.
            if (_ProcessingPreview)
            {
                return;
            }

            try
            {
                _ProcessingPreview = true;
                if (_PreviewWindow != null)
                {

                    // If the selected file is the same as that which is being shown, then just pun on outta here
                    if (_PreviewWindow.File == file)
                    {
                        _PreviewWindow.Left = left + PREVIEW_OFFSET_X;
                        _PreviewWindow.Top = top;
                        return;
                    }

                    // We're going to show a different file. Close the existing window.
                    this._DebugPaths.Remove(_PreviewWindow.FilePath);
                    // The old window is asked to close and the field is cleared, so the new
                    // preview below takes its place.
                    _PreviewWindow.PostClosingMessage();
                    _PreviewWindow = null;
                }

                // Since it's a new file, get ready to preview it. But first, is it a deleted file?
                if (file is IDeletedFile)
                {
                    // Deleted files are not previewed.
                    return;
                }

                // Track whether or not this file is being viewed.
                this._DebugPaths.Add(file.FullName);

                // Get the file extension and find out what tools are available to preview the file.
                var fileExtension = Path.GetExtension(file.FullName);

                var filePath = file is IDeletedFile deletedFile
                    ? await Utilities.CopyDeletedFileAsync(deletedFile, fileExtension)
                    : file.FullName;

                // The handler lookup runs on the thread pool so the UI stays responsive. Any
                // exception there is treated the same as having no handler.
                var previewHandler = await Task.Run(() =>
                {
                    try
                    {
                        return Utilities.GetPreviewHandler(fileExtension);
                    }
                    catch
                    {
                        return null;
                    }
                });

                // A shell preview handler takes priority. The image extractor below is tried only
                // when none is found.
                if (previewHandler != null)
                {
                    this._PreviewWindow = new FilePreview(file, filePath, previewHandler)
                    {
                        Owner = Application.Current.MainWindow,
                        Left = Application.Current.MainWindow.Left + position.X + PREVIEW_OFFSET_X,
                        Top = Application.Current.MainWindow.Top + SystemParameters.WindowCaptionHeight + position.Y
                    };
                    this._PreviewWindow.Show();
                    return;
                }

                // We didn't end up with a viewer for the file type... but not all is lost...
                var imageViewer = await Task.Run(() =>
                {
                    try
                    {
                        return Utilities.GetExtractImage2Handler(fileExtension);
                    }
                    catch
                    {
                        return null;
                    }
                });

                if (imageViewer != null)
                {
                    this._PreviewWindow = new ImageView(file, filePath, imageViewer)
                    {
                        Owner = Application.Current.MainWindow,
                        Left = Application.Current.MainWindow.Left + position.X + PREVIEW_OFFSET_X,
                        Top = Application.Current.MainWindow.Top + SystemParameters.WindowCaptionHeight + position.Y
                    };
                    this._PreviewWindow.Show();
                    return;
                }

                // We've got nothing...
                _DebugPaths.Remove(file.FullName);
            }
            catch (Exception ex)
            {
                // Preview failures are only logged at Debug level; the user sees no message.
                App.Current.AddLogEntry(new(ex.Message, Microsoft.Extensions.Logging.LogLevel.Debug));
            }
            finally
            {
                // The finally block clears the flag on every path, including the early returns
                // inside the try.
                _ProcessingPreview = false;
            }
        }

        /// <summary>
        /// Copies the extension list from a menu header into the extension box: the text after the
        /// first '(' with trailing ')' removed. For example, "Text (*.txt;*.log)" gives
        /// "*.txt;*.log". A header without '(' is copied whole.
        /// </summary>
        private void SearchResults_SetCommonFileExtensions(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            if (menuItem != null)
            {
                var header = menuItem.Header.ToString();
                if (!string.IsNullOrEmpty(header))
                {
                    var openingParenthesis = header.IndexOf('(');
                    this.ExtensionFilters.Text = header.Substring(openingParenthesis + 1).TrimEnd(')');
                }

                e.Handled = true;
            }
        }

        /// <summary>
        /// Asks for a search string, then builds a filter pattern that depends on which menu item
        /// was clicked. A cancelled dialog or an unknown item name leaves FilterString unchanged.
        /// </summary>
        private void SearchResults_SetFilters(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            FilterDlg dlg = new()
            {
                Owner = Application.Current.MainWindow
            };
            bool? result = dlg.ShowDialog();
            if (!result.GetValueOrDefault())
            {
                return; // F it.
            }

            var menuItem = sender as MenuItem;
            if (menuItem != null)
            {
                // The patterns are glob-style: a leading '!' marks an exclusion and a trailing
                // backslash marks a folder. For example, "log" with FileNameContains gives
                // **\*log*. How each pattern matches is decided by SearchRequest.IsMatch.
                switch (((FrameworkElement)sender).Name)
                {
                    case "FileNameEquals":
                        FilterString = $"**\\{dlg.SearchString}";
                        break;
                    case "FolderNameEquals":
                        FilterString = $"**\\{dlg.SearchString}\\*";
                        break;
                    case "FileNameContains":
                        FilterString = $"**\\*{dlg.SearchString}*";
                        break;
                    case "FolderNameContains":
                        FilterString = $"**\\*{dlg.SearchString}*\\";
                        break;
                    case "FileNameNotContains":
                        FilterString = $"!**\\*{dlg.SearchString}*";
                        break;
                    case "FolderNameNotContains":
                        FilterString = $"!**\\*{dlg.SearchString}*\\";
                        break;
                }
            }
        }

        private void SearchResults_ClearFileExtensions(object sender, RoutedEventArgs e)
        {
            this.ExtensionFilters.Text = string.Empty;
            e.Handled = true;
        }

        private void SearchResults_ClearFilters(object sender, RoutedEventArgs e)
        {
            FilterString = string.Empty;
            e.Handled = true;
        }

        /// <summary>
        /// Chooses between two copy paths. If any selected item is deleted or not in use, the whole
        /// selection goes to App.CopySelectedFiles. Otherwise the full paths are placed on the
        /// clipboard as a file drop list, and the count is reported.
        /// </summary>
        private void SearchResults_CopyFileMenuClick(object sender, RoutedEventArgs e)
        {
            if (SearchResults.SelectedItems.Count == 0)
            {
                return;
            }

            if (SearchResults.SelectedItems.Cast<FileListItem>().Any(item => item.File is IDeletedFile || !item.File.IsInUse))
            {
                // If any selected item is a deleted file or is not in use, let the application
                // copy the selected files instead of placing their names on the clipboard.
                App.Current.CopySelectedFiles(
                    SearchResults.SelectedItems.Cast<FileListItem>().Select(item => item.File).ToList());
                return;
            }

            // We are referring to files that do not need any special handling, so just add their names
            // to the clipboard.
            var files = new StringCollection();
            foreach (FileListItem fileInfo in SearchResults.SelectedItems)
            {
                files.Add(fileInfo.FullName);
            }
            Clipboard.SetFileDropList(files);

            App.Current.ShowMessageBox(string.Format(Properties.Resources.FilesPlacedOnClipboard, files.Count),
                Properties.Resources.MainWindow_Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Puts one tab-separated line per selected row on the clipboard (name, creation date,
        /// folder), joined with CRLF in selection order.
        /// </summary>
        private void SearchResults_CopyListMenuClick(object sender, RoutedEventArgs e)
        {
            if (SearchResults.SelectedItems.Count == 0)
            {
                return;
            }

            Clipboard.SetText(string.Join("\r\n",
                SearchResults.SelectedItems.Cast<FileListItem>().Select(i => $"{i.Name}\t{i.DateCreated}\t{i.Folder}")));
        }

        /// <summary>
        /// Opens the double-clicked file with its associated application. A deleted file is first
        /// copied out through Utilities.CopyDeletedFile, and nothing opens if that copy fails.
        /// </summary>
        private void SearchResults_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (!Utilities.GetMouseEventRow(e.Source, out DataGridRow row) &&
                !Utilities.GetMouseEventRow(e.OriginalSource, out row))
            {
                return;
            }

            // The row is not a result item, so the event is marked handled and nothing is opened.
            if(row.Item is not FileListItem item)
            {
                e.Handled = true;
                return;
            }

            ProcessStartInfo proc;
            if (item.File is IDeletedFile deletedFile)
            {
                if (!Utilities.CopyDeletedFile(deletedFile, out string path))
                {
                    return;
                }

                proc = new ProcessStartInfo(path) { UseShellExecute = true };
            }
            else
            {
                proc = new ProcessStartInfo(item.FullName) { UseShellExecute = true };
            }
            Process.Start(proc);
        }

        /// <summary>
        /// Only the first selected item is opened, even when several rows are selected.
        /// </summary>
        private void SearchResults_OpenFileMenuClick(object sender, RoutedEventArgs e)
        {
            if (SearchResults.SelectedItems.Count == 0)
            {
                return;
            }

            ProcessStartInfo proc;

            var fileInfo = SearchResults.SelectedItems.Cast<FileListItem>().First();
            if (fileInfo.File is IDeletedFile deletedFile)
            {
                if (!Utilities.CopyDeletedFile(deletedFile, out string path))
                {
                    return;
                }

                proc = new ProcessStartInfo(path) { UseShellExecute = true };
            }
            else
            {
                proc = new ProcessStartInfo(fileInfo.FullName) { UseShellExecute = true };
            }
            Process.Start(proc);
        }

        /// <summary>
        /// Deletes the temporary file when one is recorded. A failed delete is shown to the user,
        /// and the reference is cleared in both cases.
        /// </summary>
        private void SearchResults_Unloaded(object sender, RoutedEventArgs e)
        {
            if (this._TempFileInfo != null)
            {
                try
                {
                    this._TempFileInfo.Delete();
                }
                catch (Exception ex)
                {
                    App.Current.ShowMessageBox(string.Format(Properties.Resources.UnableToDeleteTempFile, this._TempFileInfo.FullName) + "\r\n" + ex.Message,
                        Properties.Resources.WindowsErrorTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                this._TempFileInfo = null;
            }
        }

        /// <summary>
        /// Assigning the current value again refills nothing, because CurrentPageChanged only
        /// reloads when the number changes.
        /// </summary>
        private void FirstPageBtn_Click(object sender, RoutedEventArgs e)
        {
            CurrentPageNumber = 1;
        }

        /// <summary>
        /// The lower bound is checked here; FirstPageBtn_Click needs no check.
        /// </summary>
        private void PrevPageBtn_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentPageNumber > 1)
            {
                CurrentPageNumber -= 1;
            }
        }
        /// <summary>
        /// This stops at PageCount. For example, on page 3 of 3 a click does nothing.
        /// </summary>
        private void NextPageBtn_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentPageNumber < this.PageCount)
            {
                CurrentPageNumber += 1;
            }
        }

        private void LastPageBtn_Click(object sender, RoutedEventArgs e)
        {
            CurrentPageNumber = this.PageCount;
        }

        /// <summary>
        /// The callback is static, as dependency property callbacks are, so the view arrives as
        /// sender. It sets the buttons: First and Prev are enabled above page 1, Next and Last
        /// below PageCount. For example, page 2 of 3 enables all four, and page 3 of 3 disables
        /// Next and Last.
        /// </summary>
        private static void CurrentPageChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            uint newPageNumber;
            if (e.NewValue is not uint newValue)
            {
                return;
            }
            newPageNumber = newValue;

            if (sender is not SearchResultView searchResultView)
            {
                return;
            }

            searchResultView.FirstPageBtn.IsEnabled = searchResultView.PrevPageBtn.IsEnabled = newPageNumber > 1;
            searchResultView.NextPageBtn.IsEnabled = searchResultView.LastPageBtn.IsEnabled = newPageNumber < searchResultView.PageCount;

            // The page is refilled only when the number actually changed.
            if (e.OldValue is uint oldValue && oldValue != newPageNumber)
            {
                searchResultView.ReinitPage(newPageNumber);
            }
        }

        private void SearchResults_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Sorts the full result list when there is more than one page, then refills the current
        /// page. With a single page, only the grid's own sorting applies. The column's
        /// SortDirection is still the old direction here, so null or Descending leads to an
        /// ascending sort.
        /// </summary>
        private void SearchResults_Sorting(object sender, DataGridSortingEventArgs e)
        {
            if (PageCount == 1)
            {
                return;
            }

            // Columns are identified by comparing their header with the localized resource
            // strings, so renaming a header resource changes which branch applies.
            var header = e.Column.Header.ToString();

            if (header == Properties.Resources.FileGrid_FileName)
            {
                if (e.Column.SortDirection is null || e.Column.SortDirection.Value == ListSortDirection.Descending)
                {
                    AllFileListItems.Sort(FileListItem.FileNameAscComparer);
                    ReinitPage(CurrentPageNumber);
                    return;
                }
                else
                {
                    AllFileListItems.Sort(FileListItem.FileNameDescComparer);
                    ReinitPage(CurrentPageNumber);
                    return;
                }
            }

            if (header == Properties.Resources.FileGrid_DateCreated)
            {
                if (e.Column.SortDirection is null || e.Column.SortDirection.Value == ListSortDirection.Descending)
                {
                    AllFileListItems.Sort(FileListItem.DateCreatedAscComparer);
                    ReinitPage(CurrentPageNumber);
                    return;
                }
                else
                {
                    AllFileListItems.Sort(FileListItem.DateCreatedDescComparer);
                    ReinitPage(CurrentPageNumber);
                    return;
                }
            }

            if (header == Properties.Resources.FileGrid_FileSize)
            {
                if (e.Column.SortDirection is null || e.Column.SortDirection.Value == ListSortDirection.Descending)
                {
                    AllFileListItems.Sort(FileListItem.SizeAscComparer);
                    ReinitPage(CurrentPageNumber);
                    return;
                }
                else
                {
                    AllFileListItems.Sort(FileListItem.SizeDescComparer);
                    ReinitPage(CurrentPageNumber);
                    return;
                }
            }

            if (header == Properties.Resources.FileGrid_LastModifiedDate)
            {
                if (e.Column.SortDirection is null || e.Column.SortDirection.Value == ListSortDirection.Descending)
                {
                    AllFileListItems.Sort(FileListItem.LastModifiedDateAscComparer);
                    ReinitPage(CurrentPageNumber);
                    return;
                }
                else
                {
                    AllFileListItems.Sort(FileListItem.LastModifiedDateDescComparer);
                    ReinitPage(CurrentPageNumber);
                    return;
                }
            }

            if (header == Properties.Resources.SearchResultView_FileFolder)
            {
                if (e.Column.SortDirection is null || e.Column.SortDirection.Value == ListSortDirection.Descending)
                {
                    AllFileListItems.Sort(FileListItem.FolderAscComparer);
                    ReinitPage(CurrentPageNumber);
                    return;
                }
                else
                {
                    AllFileListItems.Sort(FileListItem.FolderDescComparer);
                    ReinitPage(CurrentPageNumber);
                    return;
                }
            }
        }

        /// <summary>
        /// Shows information how the FileSearcher async task ended.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FileSearchRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                App.Current.ShowMessageBox(e.Error.Message,
                    Properties.Resources.SearchResultView_MsgBoxTitle,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else if (!e.Cancelled)
            {
                if (AllFileListItems.Count == 0)
                {
                    App.Current.ShowMessageBox(Properties.Resources.SearchResultView_NothingFoundMsg,
                        Properties.Resources.SearchResultView_MsgBoxTitle,
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                App.Current.ShowMessageBox(Properties.Resources.SearchResultView_CancelMsg,
                    Properties.Resources.SearchResultView_MsgBoxTitle,
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }

            // Restoring the search label re-enables the start branch in SearchBtn_Click.
            this.SearchWaitIcon.Visibility = Visibility.Hidden;
            this.SearchBtnText.Text = Properties.Resources.SearchResultView_SearchBtnLabel;
        }

        /// <summary>
        /// Runs on the UI thread for each report from the worker. An AddSearchResultError is logged
        /// with the folder as its tag; any other non-null state is treated as a found file.
        /// </summary>
        private void FileSearchProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.UserState is null)
            {
                return;
            }
            if (e.UserState is AddSearchResultError addSearchResultError)
            {
                App.Current.AddLogEntry(new(addSearchResultError.Error.Message, Microsoft.Extensions.Logging.LogLevel.Information)
                {
                    Tag = addSearchResultError.DirectoryFullName
                });

                return;
            }

            var addSearchFileRequest = e.UserState as AddSearchResultRequest;
            var fileListItem = new FileListItem(addSearchFileRequest.File);
            this.AllFileListItems.Add(fileListItem);
            // While the last page is shown, new results fill it. A full page starts a new page and
            // moves to it. For example, result 101 raises PageCount to 2, and setting
            // CurrentPageNumber to 2 refills the view with item 100 through ReinitPage.
            if (this.CurrentPageNumber == this.PageCount) // as long as we are on the last page, add to it.
            {
                if (_FileListItemsSource.Count == PageSize)
                {
                    this.PageCount++;
                    if (this.PagerRow.Height.Value == 0)
                    {
                        this.PagerRow.Height = new GridLength(PagerHeight);
                    }
                    // PageCount is raised before the page number changes, so CurrentPageChanged
                    // already sees the new count when it sets the Next and Last buttons.
                    this.CurrentPageNumber = this.PageCount;
                }
                else
                {
                    this._FileListItemsSource.Add(fileListItem);
                }
            }
            else if (this.AllFileListItems.Count > this.PageCount * PageSize)
            {
                // On an earlier page the count still grows, so the pages of new results stay
                // reachable.
                this.PageCount++;
            }
        }

        /// <summary>
        /// Performs file search.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FileSearchDoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            SearchRequest request = e.Argument as SearchRequest;

            if (worker.CancellationPending)
            {
                e.Cancel = true;
                return; // Broad exit scenario; abandon the search.
            }

            if (this.Directory == null)
            {
                e.Cancel = true;
                return; // Last check before starting the query. Can't search without source.
            }

            SearchDirectory(e, worker, request, this.Directory);
        }

        /// <summary>
        /// Closes any open preview, except while ShowPreviewAsync is working, so that mouse events
        /// arriving during its awaits cannot close the window being set up.
        /// </summary>
        private void ClearPreviewWindows()
        {
            if (_ProcessingPreview)
            {
                return;
            }

            try
            {
                _ProcessingPreview = true;
                if (_PreviewWindow != null)
                {
                    Preview previewWindow = _PreviewWindow;
                    // The path is dropped from the tracking set and the field cleared before
                    // Close, so the view no longer refers to the window being closed.
                    this._DebugPaths.Remove(_PreviewWindow.FilePath);
                    _PreviewWindow = null;
                    previewWindow.Close();
                }
            }
            finally
            {
                _ProcessingPreview = false;
            }
        }

        /// <summary>
        /// Fills the visible collection with one page of the full list. pageNumber is 1-based. For
        /// example, page 3 with 250 results gives start 200 and end min(300, 250) = 250, which is
        /// 50 rows.
        /// </summary>
        private void ReinitPage(uint pageNumber)
        {
            _FileListItemsSource.Clear();
            uint startIndex = (pageNumber - 1) * SearchResultView.PageSize;
            long endIndex = Math.Min(startIndex + SearchResultView.PageSize, this.AllFileListItems.Count);
            for (uint i = startIndex; i < endIndex; i++)
            {
                _FileListItemsSource.Add(AllFileListItems[Convert.ToInt32(i)]);
            }
        }

        /// <summary>
        /// Searches the directory and its sub-folders, reporting
        /// each matching file to the worker.
        /// </summary>
        /// <param name="e">The arguments of the asynchronous search.</param>
        /// <param name="worker">The asynchronous search worker.</param>
        /// <param name="request">The details of the current request.</param>
        /// <param name="directory">The directory to search.</param>
        private static void SearchDirectory(DoWorkEventArgs e, BackgroundWorker worker, SearchRequest request, IDirectory directory)
        {
            IQueryable<IFile> filteredFileList;

            int filteredListCount;
            try
            {
                // Only this folder's own files are listed; subfolders are handled by the recursion
                // at the end.
                var fileList = directory.GetFiles("*", SearchOption.TopDirectoryOnly);
                if (fileList is null or { Count: 0 })
                {
                    filteredListCount = 0;
                    filteredFileList = Array.Empty<IFile>().AsQueryable();
                }
                else
                {
                    // The unfiltered count is kept as the denominator for the progress percentage
                    // below.
                    filteredListCount = fileList.Count;
                    filteredFileList = fileList.AsQueryable();
                }
            }
            catch (Exception ex)
            {
                worker.ReportProgress(0, new AddSearchResultError(ex));
                return;
            }

            if (worker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            if (filteredListCount > 0)
            {
                // An empty extension set applies no extension filter, so every extension passes.
                if (request.Extensions.Count > 0)
                {
                    filteredFileList = filteredFileList.Where(f => request.Extensions.Contains(Path.GetExtension(f.Name)));
                }

                // The filters are chained in order (extension, pattern, then dates) and only run
                // during the foreach below, on the worker thread.
                filteredFileList = filteredFileList.Where(f => request.IsMatch(f.FullName));

                // The date modes split on which bounds are set. Both bounds are inclusive. Any
                // mode other than modified, created or either, ByBothDates included, requires both
                // timestamps to pass. For example, a file created before the start but modified
                // inside the range passes ByEitherDate and fails ByBothDates.
                if (request.RoundedStartDate.HasValue)
                {
                    if (request.RoundedEndDate.HasValue)
                    {
                        if (request.Filter == DateFilterOption.ByModifiedDate)
                        {
                            filteredFileList = filteredFileList.Where(f => f.LastWriteTime >= request.RoundedStartDate &&
                                                                            f.LastWriteTime <= request.RoundedEndDate);
                        }
                        else if (request.Filter == DateFilterOption.ByCreatedDate)
                        {
                            filteredFileList = filteredFileList.Where(f => f.CreationTime >= request.RoundedStartDate &&
                                                                            f.CreationTime <= request.RoundedEndDate);
                        }
                        else if (request.Filter == DateFilterOption.ByEitherDate)
                        {
                            filteredFileList = filteredFileList.Where(f => f.CreationTime >= request.RoundedStartDate &&
                                                                            f.CreationTime <= request.RoundedEndDate ||
                                                                            f.LastWriteTime >= request.RoundedStartDate &&
                                                                            f.LastWriteTime <= request.RoundedEndDate);
                        }
                        else
                        {
                            filteredFileList = filteredFileList.Where(f => f.CreationTime >= request.RoundedStartDate &&
                                                                            f.CreationTime <= request.RoundedEndDate &&
                                                                            f.LastWriteTime >= request.RoundedStartDate &&
                                                                            f.LastWriteTime <= request.RoundedEndDate);
                        }
                    }
                    else
                    {
                        if (request.Filter == DateFilterOption.ByModifiedDate)
                        {
                            filteredFileList = filteredFileList.Where(f => f.LastWriteTime >= request.RoundedStartDate);
                        }
                        else if (request.Filter == DateFilterOption.ByCreatedDate)
                        {
                            filteredFileList = filteredFileList.Where(f => f.CreationTime >= request.RoundedStartDate);
                        }
                        else if (request.Filter == DateFilterOption.ByEitherDate)
                        {
                            filteredFileList = filteredFileList.Where(f => f.CreationTime >= request.RoundedStartDate ||
                                                                            f.LastWriteTime >= request.RoundedStartDate);
                        }
                        else
                        {
                            filteredFileList = filteredFileList.Where(f => f.CreationTime >= request.RoundedStartDate &&
                                                                            f.LastWriteTime >= request.RoundedStartDate);
                        }
                    }
                }
                else if (request.RoundedEndDate.HasValue)
                {
                    if (request.Filter == DateFilterOption.ByModifiedDate)
                    {
                        filteredFileList = filteredFileList.Where(f => f.LastWriteTime <= request.RoundedEndDate);
                    }
                    else if (request.Filter == DateFilterOption.ByCreatedDate)
                    {
                        filteredFileList = filteredFileList.Where(f => f.CreationTime <= request.RoundedEndDate);
                    }
                    else if (request.Filter == DateFilterOption.ByEitherDate)
                    {
                        filteredFileList = filteredFileList.Where(f => f.CreationTime <= request.RoundedEndDate ||
                                                                        f.LastWriteTime <= request.RoundedEndDate);
                    }
                    else
                    {
                        filteredFileList = filteredFileList.Where(f => f.CreationTime <= request.RoundedEndDate &&
                                                                        f.LastWriteTime <= request.RoundedEndDate);
                    }
                }

                int count = 0;
                // Enumerating here runs the chained filters. Each match is sent to the UI thread
                // through ReportProgress.
                foreach (var file in filteredFileList)
                {
                    if (worker.CancellationPending)
                    {
                        e.Cancel = true;
                        // Breaking out still lets the code below read the subfolder list and
                        // recurse. Each nested call then returns at its own cancellation check.
                        break;
                    }

                    // The percentage is matches reported divided by all files in this folder, and
                    // it restarts in each folder. For example, the 10th match among 40 files
                    // reports 25.
                    int percent = (++count * 100) / filteredListCount;
                    worker.ReportProgress(percent, new AddSearchResultRequest(file));
                }
            }

            IReadOnlyList<IDirectory> subDirs;
            try
            {
                subDirs = directory.GetDirectories();
            }
            catch (Exception ex)
            {
                // If the subfolders cannot be listed, the error is reported, and this folder's
                // files, already sent, remain in the results.
                worker.ReportProgress(0, new AddSearchResultError(ex));
                return;
            }

            if (subDirs is not { Count: > 0 })
            {
                return;
            }

            foreach (var subDir in subDirs)
            {
                // Recursively search the sub-folder.
                SearchDirectory(e, worker, request, subDir);
            }
        }

        /// <summary>
        /// Gives the end picker's EndTimeValidationRule the start bound it checks against. The end
        /// picker's SelectedDateTime must be bound, because the binding expression is dereferenced
        /// here.
        /// </summary>
        private void UpdateEndTimeValidation(DateTime? value)
        {
            var binding = EndDateFilters.GetBindingExpression(DateTimePicker.SelectedDateTimeProperty);
            foreach (var rule in binding.ParentBinding.ValidationRules)
            {
                if (rule is EndTimeValidationRule endRule)
                    endRule.StartTime = value;
            }

        }

        /// <summary>
        /// Gives the start picker's StartTimeValidationRule the end bound it checks against. The
        /// same binding requirement applies as in UpdateEndTimeValidation.
        /// </summary>
        private void UpdateStartTimeValidation(DateTime? value)
        {
            var binding = StartDateFilters.GetBindingExpression(DateTimePicker.SelectedDateTimeProperty);

            foreach (var rule in binding.ParentBinding.ValidationRules)
            {
                if (rule is StartTimeValidationRule startRule)
                    startRule.EndTime = value;
            }
        }

        /// <summary>
        /// Copies the current dates, extensions and date mode into the user settings. It saves
        /// once, and only if something differed. A failed save shows a message and is not rethrown.
        /// </summary>
        private void UpdateUserSearchSettings()
        {
            var userSettings = App.Current.UserSettings;

            bool hasChanged = false;

            if (userSettings.SearchStartDate != StartTime)
            {
                userSettings.SearchStartDate = StartTime;
                hasChanged = true;
            }

            if (userSettings.SearchEndDate != EndTime)
            {
                userSettings.SearchEndDate = EndTime;
                hasChanged = true;
            }
            var searchExt = this.SearchExtensions;
            if (userSettings.SearchExtensions != searchExt)
            {
                userSettings.SearchExtensions = searchExt;
                hasChanged = true;
            }

            if (userSettings.SearchFilter != DateTimeFilterOption)
            {
                userSettings.SearchFilter = DateTimeFilterOption;
                hasChanged = true;
            }

            if (hasChanged)
            {
                try
                {
                    App.Current.SettingsManager.SaveSettings(userSettings);
                }
                catch (Exception ex)
                {
                    App.Current.ShowMessageBox(Properties.Resources.CantSaveSettings + "\r\n" + ex.Message,
                        Properties.Resources.WindowsErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        #endregion Methods
    }
}
