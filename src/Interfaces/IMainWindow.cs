/*
 * Operations the main window exposes: preview checks and actions for device contents and
 * directories, handlers for deleted files, log entries, network locations, added folders and
 * folder-tree updates, and progress, status and scan-stop control.
 */
using WinFileSearch.Requests;
using WinFileSearch.ViewModels;

namespace WinFileSearch.Interfaces;

internal interface IMainWindow
{
    public bool CanPreviewDeviceContents(LoadDeviceContentsRequest request);
    public bool CanPreviewDirectory(LoadDirectoryFilesRequest request);
    public void OnAddDeletedFile(AddDeletedFileRequest request);
    public void OnAddLogEntry(LogEntry logEntry);
    /// <summary>
    /// Returns a bool, unlike the other handlers for added items.
    /// </summary>
    public bool OnAddNetLocation(NetLocationSetting netLocationSetting);
    public void OnAddedNewFolder(TreeNodeInfo parentInfo, TreeNodeDirectoryInfo newDirectoryInfo);
    public bool OnPreviewDeviceContents(LoadDeviceContentsRequest request);
    public bool OnPreviewDirectory(LoadDirectoryFilesRequest request);
    public void OnUpdateFolderTree(UpdateFolderTreeRequest request);
    public void SetProgress(bool visible, double percentage);
    /// <summary>
    /// Called OnSetProgressText here, while the matching IApplication method is SetProgressText.
    /// </summary>
    public void OnSetProgressText(string text, string toolTip);
    public void SetStatusText(string statusText);
    public bool StopDeviceScan();
}
