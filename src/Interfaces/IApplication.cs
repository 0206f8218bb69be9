/*
 * Application-wide services that the rest of the program calls: settings, the optional main
 * window, dispatch onto the WPF dispatcher, status and progress display, message boxes and
 * dialogs, and forwarding of scan results such as deleted files, log entries, added folders and
 * folder-tree updates. Many operations have same-named counterparts on IMainWindow.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using WinFileSearch.Properties;
using WinFileSearch.Requests;
using WinFileSearch.ViewModels;

namespace WinFileSearch.Interfaces;

internal interface IApplication
{
    /// <summary>
    /// Nullable, so callers that reach the window through this property must handle the case where
    /// there is none.
    /// </summary>
    public IMainWindow? MainWindow { get; }
    public ResourceDictionary Resources { get; }
    public SettingsManager<UserSettings> SettingsManager { get; }
    public UserSettings UserSettings { get; }
    /// <summary>
    /// Settable and nullable, so a startup request can be stored and later cleared.
    /// </summary>
    public StartupRequest? StartupRequest { get; set; }
    public void AddDeletedFile(AddDeletedFileRequest request);
    public void AddLogEntry(LogEntry logEntry);
    /// <summary>
    /// BeginDispatch returns a DispatcherOperation the caller can wait on or ignore; the Dispatch
    /// overloads take plain callbacks, and Dispatch&lt;TResult&gt; hands the callback's result back
    /// to the caller.
    /// </summary>
    public DispatcherOperation BeginDispatch(Delegate method, params object[] args);
    public bool CanPreviewDeviceContents(LoadDeviceContentsRequest request);
    public bool CanPreviewDirectory(LoadDirectoryFilesRequest request);
    public void CopySelectedFiles(IReadOnlyList<IFile> files);
    public void Dispatch(Action callback);
    public TResult Dispatch<TResult>(Func<TResult> callback);
    public void OnAddedNewFolder(TreeNodeInfo parentInfo, TreeNodeDirectoryInfo newDirectoryInfo);
    public void OnUpdateFolderTree(UpdateFolderTreeRequest request);
    public bool PreviewDeviceContents(LoadDeviceContentsRequest request);
    public bool PreviewDirectory(LoadDirectoryFilesRequest request);
    public void SetProgress(bool visible, double percentage);
    public void SetProgressText(string text, string toolTip);
    public void SetStatusText(string statusText);
    public void ShowAddNetLocationDlg();
    public void ShowHelpDlg(string helpTopic, string sourceControlName, object parameter);
    /// <summary>
    /// Returns the standard WPF MessageBoxResult, so callers branch on the button the user chose.
    /// </summary>
    public MessageBoxResult ShowMessageBox(string message, string caption, MessageBoxButton button, MessageBoxImage image);
    public bool StopDeviceScan();
}
