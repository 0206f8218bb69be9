/*
 * Lists the files of one folder using a background worker that enumerates the folder and reports
 * each file as a progress update, so items are added on the thread that started the worker.
 * LoadFiles first cancels any running load, asking whether to keep waiting, then sets the path box
 * and starts the worker; the completion handler logs an error or a finish message. AddDeletedFile
 * and ConfirmLoadFiles compare a location name with the shown path and ask before abandoning a
 * running load. Menu and double-click handlers open or copy the selected files.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

using Microsoft.Extensions.Logging;

using WinFileSearch.Errors;
using WinFileSearch.Interfaces;
using WinFileSearch.Models;
using WinFileSearch.Properties;
using WinFileSearch.Requests;
using WinFileSearch.ViewModels;
using Utilities = WinFileSearch.ViewModels.Utilities;

namespace WinFileSearch
{
    /// <summary>
    /// Interaction logic for DirectoryFilesView.xaml
    /// </summary>
    public partial class DirectoryFilesView : DockPanel
    {
        /// <summary>
        /// Each cancel wait in LoadFiles lasts this long before the user is asked whether to keep
        /// waiting.
        /// </summary>
        private const int CancelWaitTimeInMs = 1000;

        private FileListItemCollection FileListItemsSource { get; set; }

        /// <summary>
        /// One worker serves every load, so a new load must wait until it is idle; RunWorkerAsync
        /// throws while it is busy.
        /// </summary>
        private readonly BackgroundWorker FileLoader = new()
        {
            WorkerSupportsCancellation = true,
            WorkerReportsProgress = true
        };

        public DirectoryFilesView()
        {
            this.InitializeComponent();
            this.FileListItemsSource = (FileListItemCollection)this.Resources["files"];
            // Starts empty whatever the resource held.
            this.FileListItemsSource.Clear();

            this.FileLoader.DoWork += this.DirectoryFilesLoadingDoWork;
            this.FileLoader.ProgressChanged += this.DirectoryFilesLoadingProgressChanged;
            this.FileLoader.RunWorkerCompleted += this.DirectoryFilesLoadingRunWorkerCompleted;
        }

        /// <summary>
        /// Ignored unless the location is the shown path; CancelAsync only requests a stop, so the
        /// item is added without waiting for the worker.
        /// </summary>
        internal void AddDeletedFile(AddDeletedFileRequest request)
        {
            if (request.LocationName != this.FolderPath.Text)
            {
                return;
            }

            if (this.FileLoader.IsBusy)
            {
                if (App.Current.ShowMessageBox(string.Format(Properties.Resources.CancelLoadFilesConfirmationMsg, this.FolderPath.Text), Properties.Resources.ConfirmDlgBoxTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }

                this.FileLoader.CancelAsync();
            }

            this.FileListItemsSource.Add(new DeletedFileListItem(request));
        }

        /// <summary>
        /// True when the location is already shown or no load runs; otherwise the user decides.
        /// Nothing is cancelled here.
        /// </summary>
        internal bool ConfirmLoadFiles(string location)
        {
            if (this.FolderPath.Text == location)
            {
                return true;
            }

            if (this.FileLoader.IsBusy && App.Current.ShowMessageBox(string.Format(Properties.Resources.CancelLoadFilesConfirmationMsg, this.FolderPath.Text), Properties.Resources.ConfirmDlgBoxTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return false;
            }

            return true;
        }

        internal bool LoadFiles(LoadDirectoryFilesRequest request)
        {
            // While WaitUntilCancelled keeps returning false after each 1000 ms wait, the user is
            // asked again; No returns false, leaving the old load running and the view unchanged.
            if (this.FileLoader.IsBusy)
            {
                _ = BackgroundWorkerEx.CancelAndWait(this.FileLoader, DirectoryFilesView.CancelWaitTimeInMs);

                while (!BackgroundWorkerEx.WaitUntilCancelled(this.FileLoader, DirectoryFilesView.CancelWaitTimeInMs))
                {
                    if (App.Current.ShowMessageBox(string.Format(Properties.Resources.WaitForLoadingCancellationToComplete, this.FolderPath.Text), Properties.Resources.ConfirmDlgBoxTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        return false;
                    }
                }
            }

            // A null request clears the list and shows a grey prompt instead of a path; no load
            // starts.
            if (request is null)
            {
                this.FolderPath.Foreground = Brushes.DarkGray;
                this.FolderPath.Text = Properties.Resources.DirectoryFilesView_SelectFolderPrompt;
                this.FileListItemsSource.Clear();
                return true;
            }

            this.FolderPath.Foreground = (Brush)TextBox.ForegroundProperty.DefaultMetadata.DefaultValue;
            this.FolderPath.Text = request.Directory.FullName;
            this.FileListItemsSource.Clear();
            this.FileLoader.RunWorkerAsync(request);
            return true;
        }

        private void DirectoryFilesViewSource_Filter(object sender, FilterEventArgs e)
        {
            e.Accepted = true;
        }

        private void DirectoryFilesLoadingRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Result is read only for runs that were not cancelled, because reading it after a
            // cancellation throws.
            if (!e.Cancelled)
            {
                if (e.Result is AddFileError error)
                {
                    var entry = new LogEntry(error.Error.Message, LogLevel.Error) { Tag = error.DirectoryFullName };
                    App.Current.AddLogEntry(entry);
                }
                else
                {
                    var entry = new LogEntry(Properties.Resources.FinishedLoadingFiles, LogLevel.Information) { Tag = e.Result?.ToString() };
                    App.Current.AddLogEntry(entry);
                }
            }
        }

        /// <summary>
        /// Raised on the thread that started the worker, so the collection is not changed from the
        /// worker thread; the percentage is ignored.
        /// </summary>
        private void DirectoryFilesLoadingProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.UserState is null)
            {
                return;
            }

            var request = (AddFileRequest)e.UserState;
            if (request is null)
            {
                return;
            }

            var item = new FileListItem(request.File);
            this.FileListItemsSource.Add(item);
        }

        private void DirectoryFilesLoadingDoWork(object sender, DoWorkEventArgs e)
        {
            // Bad input ends the run as cancelled, which the completion handler does not log.
            if (sender is null || e.Argument is null)
            {
                e.Cancel = true;
                return;
            }

            if (sender is not BackgroundWorker worker)
            {
                e.Cancel = true;
                return;
            }

            if (e.Argument is not LoadDirectoryFilesRequest request)
            {
                e.Cancel = true;
                return;
            }

            IReadOnlyList<IFile> files;
            try
            {
                // A listing failure becomes an AddFileError result, which the completion handler
                // logs with the folder name.
                files = request.Directory.GetFiles();
            }
            catch (Exception ex)
            {
                e.Result = new AddFileError(request.Directory.FullName, ex);
                return;
            }

            // An empty listing finishes at once with the folder's full name as the result.
            if (files is null || files.Count == 0)
            {
                e.Result = request.Directory.FullName;
                return;
            }

            var progress = 0;
            foreach (var file in files)
            {
                // Checked before each file; files already reported stay listed.
                if (worker.CancellationPending)
                {
                    e.Cancel = true;
                    break;
                }

                // Incremented before the percentage is taken: with 3 files the reports are 33, 66
                // and 100.
                worker.ReportProgress(++progress * 100 / files.Count, new AddFileRequest(request.LocationName, request.Item, file));
            }

            // A full pass reports the location name, whereas the empty case reports the full path.
            e.Result = request.LocationName;
        }

        private void FileList_CopyFileMenuClick(object sender, RoutedEventArgs e)
        {
            if (this.FileList.SelectedItems.Count == 0)
            {
                return;
            }

            // If any selected file is deleted or not in use, all selected files go to the app's
            // copy routine; only when every one is a live file in use are their paths placed on
            // the clipboard as a file drop list.
            if (this.FileList.SelectedItems.Cast<FileListItem>().Any(item => item.File is IDeletedFile || !item.File.IsInUse))
            {
                App.Current.CopySelectedFiles(this.FileList.SelectedItems.Cast<FileListItem>().Select(item => item.File).ToList());
            }
            else
            {
                var fileList = new StringCollection();
                foreach (FileListItem item in this.FileList.SelectedItems)
                {
                    fileList.Add(item.FullName);
                }

                Clipboard.SetFileDropList(fileList);
                _ = App.Current.ShowMessageBox(string.Format(Properties.Resources.FilesPlacedOnClipboard, fileList.Count), Properties.Resources.MainWindow_Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void FileList_CopyListMenuClick(object sender, RoutedEventArgs e)
        {
            if (this.FileList.SelectedItems.Count == 0)
            {
                return;
            }

            // One line per row: name, creation date and folder separated by tabs, with rows joined
            // by CRLF.
            Clipboard.SetText(string.Join("\r\n", this.FileList.SelectedItems.Cast<FileListItem>().Select(i => $"{i.Name}\t{i.DateCreated.ToString()}\t{i.Folder}")));
        }

        private void FileList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Tries the event source, then the original source; a click outside any row does
            // nothing.
            if (!Utilities.GetMouseEventRow(e.Source, out var row) && !Utilities.GetMouseEventRow(e.OriginalSource, out row))
            {
                return;
            }

            if (row.Item is not FileListItem item)
            {
                e.Handled = true;
                return;
            }

            ProcessStartInfo processInfo;
            // A deleted file is opened from a copy written by the helper; if that copy fails,
            // nothing opens.
            if (item.File is IDeletedFile file)
            {
                if (!Utilities.CopyDeletedFile(file, out var filePath))
                {
                    return;
                }

                // UseShellExecute opens the file with its associated program.
                processInfo = new(filePath) { UseShellExecute = true };
            }
            else
            {
                processInfo = new(item.FullName) { UseShellExecute = true };
            }

            _ = Process.Start(processInfo);
        }

        private void FileList_OpenFileMenuClick(object sender, RoutedEventArgs e)
        {
            if (this.FileList.SelectedItems.Count == 0)
            {
                return;
            }

            ProcessStartInfo processInfo;
            // Only the first selected item is opened.
            FileListItem item = this.FileList.SelectedItems.Cast<FileListItem>().First();
            if (item.File is IDeletedFile file)
            {
                if (!Utilities.CopyDeletedFile(file, out var filePath))
                {
                    return;
                }

                processInfo = new(filePath) { UseShellExecute = true };
            }
            else
            {
                processInfo = new(item.FullName) { UseShellExecute = true };
            }

            _ = Process.Start(processInfo);
        }

        private void FileList_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            var element = e.OriginalSource as FrameworkElement;

            // The menu appears only for right-clicks inside a grid cell; marking the event handled
            // elsewhere suppresses it.
            if (element is null || !Utilities.IsInDataGridCell(element))
            {
                e.Handled = true;
            }
        }
    }
}
