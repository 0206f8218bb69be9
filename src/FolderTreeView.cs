/*
 * Shows a WPF tree of drives, volumes, optional physical disks and network locations, fills each
 * level of folders on background workers, and merges the results of scans for deleted partitions,
 * folders and files into it. Folder loading runs on BackgroundWorkers that are tracked in
 * _TreeLoaders. Their DoWork handlers only read the file system and hand each found folder to the
 * UI thread through ReportProgress, where the tree nodes are built. Each completion handler
 * removes its worker from the list. When the last one finishes, the tree is enabled again,
 * OnLoadDataCompleted fires and any startup request is acted on. Deleted-item scans run one at a
 * time in _DeviceScanner. Every scanner callback first checks that it comes from that current
 * instance, so events from a scanner that was stopped and replaced are dropped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Management;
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

using static WinFileSearch.Errors.ExceptionEx;

namespace WinFileSearch;

/// <summary>
/// Interaction logic for FolderTreeView.xaml
/// </summary>
public partial class FolderTreeView : TreeView, IFolderTree
{
    ///////////////////////////////////////////////////////////////////////////////////////////
    //                                      Data Members                                  /////
    ///////////////////////////////////////////////////////////////////////////////////////////

    private const int CancelWaitTimeInMs = 1000;

    /// <summary>
    /// Called after a batch of loading has ended and the tree has been enabled again, from the
    /// worker completion handlers, from scan completion or cancellation, and from the paths that
    /// have nothing to load.
    /// </summary>
    internal App.LoadDataCompletedEventHandler OnLoadDataCompleted { get; set; }
    /// <summary>
    /// Called before a batch of loading starts, right after the tree has been disabled, so
    /// listeners can react before any node changes.
    /// </summary>
    internal App.LoadingDataEventHandler OnLoadingData { get; set; }

    /// <summary>
    /// Stores the disk info. List is populated by GetDisksAsync().
    /// </summary>
    private IReadOnlyList<DiskInfo> _Disks = new List<DiskInfo>();
    /// <summary>
    /// The single scan for deleted items that may be running. Callbacks from any other scanner
    /// instance are ignored by comparing against this field. It is replaced only after
    /// StopDeviceScan has returned true, and it is set back to null once the scan is disposed.
    /// </summary>
    private DeviceScanner? _DeviceScanner = null;
    /// <summary>
    /// The node currently highlighted in light gray because its context menu is open. It stays null
    /// when the clicked node was already the selected one.
    /// </summary>
    private FolderTreeViewItem? _LastRightClickedItem = null;
    /// <summary>
    /// The background the highlighted node had before it was painted gray. SetLastRightClickedItem
    /// puts it back when the highlight moves or the menu closes.
    /// </summary>
    private Brush? _LastRightClickedItemBackground = null;
    /// <summary>
    /// The workers still loading folders. Each one is added before or as it starts, and its
    /// completion handler removes it again. The list becoming empty is the signal that a loading
    /// batch has finished. FolderTree_Loaded replaces the whole list with the startup loaders.
    /// </summary>
    private List<BackgroundWorker> _TreeLoaders = new List<BackgroundWorker>();

    ///////////////////////////////////////////////////////////////////////////////////////////
    //                                    Constructors                                    /////
    ///////////////////////////////////////////////////////////////////////////////////////////

    public FolderTreeView() => InitializeComponent();

    ///////////////////////////////////////////////////////////////////////////////////////////
    //                                   Public Methods                                   /////
    ///////////////////////////////////////////////////////////////////////////////////////////

    internal void AddDeletedDirectory(DeviceScanner deviceScanner, AddDeletedDirectoryRequest request)
    {
        // A callback from a scanner that is no longer the current one, for example one stopped
        // while a new scan started, must not change the tree.
        if (deviceScanner != _DeviceScanner) return;

        // The parent node for the deleted folder depends on the kind of node the scan request is
        // rooted at.
        IFolderTreeItem? treeViewItem;
        // On a partition root, only folders whose parent is the partition's root directory are
        // attached directly to that node.
        if (request.RootViewItem.TreeNodeInfo is TreeNodePartitionInfoBase partitionInfo)
        {
            if (partitionInfo.Device.RootDirectory != request.Directory.Parent) return;
            treeViewItem = request.RootViewItem;
        }
        else if (request.RootViewItem.TreeNodeInfo is TreeNodeDeviceInfo)
        {
            // For a device node the deleted directory goes under the matching partition child;
            // when no child matches, the request is dropped. A directory with no parent is a
            // partition's own root and has no place under a partition node.
            if (request.Directory.Parent == null) return;
            treeViewItem = request.RootViewItem.Items.FirstOrDefault(i =>
            {
                return i.TreeNodeInfo is TreeNodePartitionInfoBase partitionNode && partitionNode.Device.RootDirectory == request.Directory.Parent;
            });
            if (treeViewItem == null) return;
        }
        else if (request.RootViewItem.TreeNodeInfo is TreeNodeDeletedDirectoryInfo deletedDirectoryInfo)
        {
            // On a deleted-folder node, only its direct children are attached. Deeper folders are
            // ignored by this call.
            if (deletedDirectoryInfo.Directory != request.Directory.Parent) return;
            treeViewItem = request.RootViewItem;
        }
        else
        {
            // Any other kind of root node takes no deleted folders.
            return;
        }

        // Building the node through CreateDeletedFolderTreeNode applies the same hiding of system
        // folders and the same gray color used everywhere else.
        FolderTreeViewItem deletedTreeViewItem = CreateDeletedFolderTreeNode(request.Directory);
        treeViewItem.AddItem(deletedTreeViewItem);
        (treeViewItem as FolderTreeViewItem)?.OnContentUpdated(request.RootViewItem.TreeNodeInfo, EventArgs.Empty);
    }

    /// <summary>
    /// Wraps a deleted folder in a tree node. A system folder is collapsed rather than left out
    /// while the setting excludes system files, so ShowSystemFiles can make it visible again later.
    /// A folder that is not in use is drawn dark gray.
    /// </summary>
    internal FolderTreeViewItem CreateDeletedFolderTreeNode(IDirectory deletedDirectory)
    {
        TreeNodeDeletedDirectoryInfo treeNodeInfo = new TreeNodeDeletedDirectoryInfo(deletedDirectory);
        FolderTreeViewItem treeViewItem = new FolderTreeViewItem(this, treeNodeInfo);
        if ((deletedDirectory.Attributes & FileAttributes.System) == FileAttributes.System && !App.Current.UserSettings.IncludeSystemFiles)
        {
            treeViewItem.Visibility = Visibility.Collapsed;
        }
        if (!deletedDirectory.IsInUse) treeViewItem.Foreground = Brushes.DarkGray;

        return treeViewItem;
    }

    internal void AddDeletedFile(DeviceScanner deviceScanner, AddDeletedFileRequest request)
    {
        if (deviceScanner != _DeviceScanner) return;

        // Deleted files are not shown in the tree. The request is only passed on to the
        // application.
        App.Current.AddDeletedFile(request);
    }

    /// <summary>
    /// Adds a node for a deleted partition under the disk node, unless that disk already has a node
    /// at the same partition offset.
    /// </summary>
    internal void AddDeletedPartition(DeviceScanner deviceScanner, AddDeletedPartitionRequest request)
    {
        if (deviceScanner != _DeviceScanner) return;

        TreeNodeDeletedPartitionInfo treeNodeInfo = new TreeNodeDeletedPartitionInfo(request.DeletedPartition);
        // Duplicates are checked against both deleted-partition nodes and live partition nodes.
        // For example, if a live partition starts at offset 1048576, a reported deleted partition
        // at 1048576 is skipped, while one at 2097152 is added.
        if (request.DiskItem.Items.Any(i =>
        {
            if (i.TreeNodeInfo is TreeNodeDeletedPartitionInfo deletedPartitionInfo)
            {
                if (deletedPartitionInfo.DeletedPartitionInfo.PartitionOffset == treeNodeInfo.DeletedPartitionInfo.PartitionOffset)
                {
                    return true;
                }
            }
            if (i.TreeNodeInfo is TreeNodePartitionInfo partitionInfo)
            {
                return partitionInfo.Partition.PartitionOffset == treeNodeInfo.DeletedPartitionInfo.PartitionOffset;
            }
            return false;
        })) return;

        FolderTreeViewItem treeViewItem = new FolderTreeViewItem(this, treeNodeInfo);
        // Partitions the scanner reports as not valid are still listed, but in dark gray.
        if (!request.DeletedPartition.IsValid) treeViewItem.Foreground = Brushes.DarkGray;
        request.DiskItem.AddItem(treeViewItem);
    }

    /// <summary>
    /// Marks the partition whose scan has finished as fully loaded. Deleted-partition nodes are
    /// searched first and then live partition nodes. Setting SubdirectoriesLoaded on the partition
    /// and on its deleted-folder children keeps GetSubdirectories from starting folder loaders for
    /// them later.
    /// </summary>
    internal void AddDeletedPartitionCompleted(DeviceScanner deviceScanner, SetPartitionLoadingCompletedRequest request)
    {
        if (deviceScanner != _DeviceScanner) return;

        var partitionTreeItem = request.DiskItem.Items.Cast<FolderTreeViewItem>().FirstOrDefault(i =>
        {
            return i.TreeNodeInfo is TreeNodeDeletedPartitionInfo deletedPartitionInfo && deletedPartitionInfo.DeletedPartitionInfo == request.LoadingCompletedPartition;
        });
        if (partitionTreeItem != null)
        {
            TreeNodeDeletedPartitionInfo? deletedPartitionInfo = partitionTreeItem.TreeNodeInfo as TreeNodeDeletedPartitionInfo;
            if (deletedPartitionInfo != null)
            {
                deletedPartitionInfo.SubdirectoriesLoaded = true;
                deletedPartitionInfo.DataLoadingCompleted = true;

                // Indicate the deleted directories have been loaded
                foreach (FolderTreeViewItem item in partitionTreeItem.Items)
                {
                    TreeNodeDeletedDirectoryInfo? directoryInfo = item.TreeNodeInfo as TreeNodeDeletedDirectoryInfo;
                    if (directoryInfo != null) directoryInfo.SubdirectoriesLoaded = true;
                }
                // A match among the deleted partitions ends the method, so live partitions are not
                // searched as well.
                return;
            }
        }
        // Live partitions are matched by equality of their Partition with the partition the
        // request reports as finished.
        var partitionItem = request.DiskItem.Items.FirstOrDefault(i =>
        { return i.TreeNodeInfo is TreeNodePartitionInfo partitionInfo && partitionInfo.Partition == request.LoadingCompletedPartition; });
        if (partitionItem != null)
        {
            TreeNodePartitionInfo? partitionInfo = partitionItem.TreeNodeInfo as TreeNodePartitionInfo;
            if (partitionInfo != null)
            {
                partitionInfo.SubdirectoriesLoaded = true;
                partitionInfo.DataLoadingCompleted = true;

                // Indicate the deleted directories have been loaded
                foreach (IFolderTreeItem item in partitionItem.Items)
                {
                    TreeNodeDeletedDirectoryInfo? directoryInfo = ((FolderTreeViewItem)item).TreeNodeInfo as TreeNodeDeletedDirectoryInfo;
                    if (directoryInfo != null) directoryInfo.SubdirectoriesLoaded = true;
                }
            }
        }
    }

    /// <summary>
    /// Adds a network location as a new root node. It returns false when the path is already in the
    /// tree or when the settings cannot be saved, and true once a loader has been started.
    /// </summary>
    internal bool AddNetLocation(NetLocationSetting netLocationSetting)
    {
        bool settingsUpdated = false;

        // The check against the tree ignores case, so "\\Server\Share" and "\\server\share" count
        // as the same location.
        if (Items.Cast<FolderTreeViewItem>().Any(i =>
        {
            TreeNodeNetLocationInfo? info = i.TreeNodeInfo as TreeNodeNetLocationInfo;
            return info != null && string.Compare(info.GetDisplayName(), netLocationSetting.Path, true) == 0;
        }))
        {
            App.Current.ShowMessageBox("\"" + netLocationSetting.Path + "\" " + Properties.Resources.IsAlreadyInFolderTree, Properties.Resources.NetLocationTitle,
                MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        // The settings list is only added to when no entry has exactly the same path. When nothing
        // was added, no save is attempted.
        if (!App.Current.UserSettings.NetworkLocations.Any(l => l.Path == netLocationSetting.Path))
        {
            App.Current.UserSettings.NetworkLocations.Add(netLocationSetting);
            settingsUpdated = true;
        }

        if (settingsUpdated)
        {
            try
            {
                App.Current.SettingsManager.SaveSettings(App.Current.UserSettings);
            }
            catch (Exception ex)
            {
                App.Current.ShowMessageBox(Properties.Resources.UnableToSaveSettings + "\r\n" + ex.Message, Properties.Resources.WindowsErrorTitle,
                    MessageBoxButton.OK, MessageBoxImage.Error);
                // A failed save returns before the cursor or the enabled state is touched, so the
                // tree stays usable and no loader starts.
                return false;
            }
        }

        // The tree stays disabled until DriveLoadingRunWorkerCompleted sees _TreeLoaders empty.
        Mouse.OverrideCursor = Cursors.Wait;
        IsEnabled = false;

        OnLoadingData?.Invoke(); // UI issue: Explorer buttons didn't enable

        // RunWorkerAsync is called below without an argument, yet DriveLoadingDoWork picks its
        // work by the type of e.Argument. The request given to this processor is what it expects
        // to find there.
        var loader = new BackgroundRequestProcessor<LoadNetLocationRequest>(new LoadNetLocationRequest(netLocationSetting))
        {
            WorkerSupportsCancellation = true,
            WorkerReportsProgress = true
        };
        loader.DoWork += new DoWorkEventHandler(DriveLoadingDoWork);
        loader.ProgressChanged += new ProgressChangedEventHandler(DriveLoadingProgressChanged);
        loader.RunWorkerCompleted += new RunWorkerCompletedEventHandler(DriveLoadingRunWorkerCompleted);

        // The loader is recorded before it starts, so the completion handler's Remove and its
        // empty-list check both account for it.
        _TreeLoaders.Add(loader);

        loader.RunWorkerAsync();
        return true;
    }

    /// <summary>
    /// Shows the node's files through the application, then returns the child nodes whose own
    /// subfolders have not been loaded yet. On expand, each of those children then gets its own
    /// loader, which fills the level below the one just opened. An empty list comes back when the
    /// node has no directory, or when the preview is refused or fails.
    /// </summary>
    private static IReadOnlyList<IFolderTreeItem> GetSubdirectories(IFolderTreeItem treeItem)
    {
        IDirectory? directory = treeItem.GetDirectory();
        if (directory == null) return Array.Empty<IFolderTreeItem>();
        LoadDirectoryFilesRequest loadDirectoryFilesRequest = new LoadDirectoryFilesRequest(treeItem, directory);
        if (!App.Current.CanPreviewDirectory(loadDirectoryFilesRequest) || !App.Current.PreviewDirectory(loadDirectoryFilesRequest))
        {
            return Array.Empty<IFolderTreeItem>();
        }

        return treeItem.Items.Where(i => !i.SubdirectoriesLoaded).ToList();
    }

    internal bool LoadPartitionContents(LoadPartitionContentsRequest request)
    {
        // A scan of the same location is already running, so the request counts as done and no
        // new scanner is started.
        if (_DeviceScanner != null && _DeviceScanner.IsBusy && _DeviceScanner.Request.LocationName == request.LocationName) return true;

        // When the user declines to cancel a running scan, no scanner is started and false is
        // returned.
        if (!StopDeviceScan()) return false;

        // A partition scan only reports deleted folders and files. The partition events that
        // DiskScanner also raises are not subscribed here.
        var partitionScanner = new PartitionScanner(request);
        partitionScanner.OnCancelled += OnDeviceScanCancelled;
        partitionScanner.OnAddDeletedDirectory += AddDeletedDirectory;
        partitionScanner.OnAddDeletedFile += AddDeletedFile;
        partitionScanner.OnCompleted += OnCompletedDeviceScan;
        _DeviceScanner = partitionScanner;
        // Cancellation and completion callbacks from the scanner put the cursor back to normal.
        Mouse.OverrideCursor = Cursors.AppStarting;
        _DeviceScanner.Run();
        return true;
    }

    /// <summary>
    /// Puts a newly created folder into every part of the tree that shows its drive. A root node
    /// whose directory matches the drive root (ignoring case) is searched directly. A physical disk
    /// node, which has no directory, is searched through its partitions. Other roots without a
    /// directory are skipped.
    /// </summary>
    internal void OnAddedNewFolder(TreeNodeInfo parentInfo, TreeNodeDirectoryInfo newDirectoryInfo)
    {
        IDirectory directory = parentInfo.GetDirectory();
        foreach (FolderTreeViewItem rootItem in Items.Cast<FolderTreeViewItem>())
        {
            IDirectory? rootDirectory = rootItem.TreeNodeInfo.GetDirectory();
            if (rootDirectory == null)
            {
                if (rootItem.TreeNodeInfo is TreeNodeDiskInfo) OnAddedNewFolder(rootItem, directory, parentInfo, newDirectoryInfo);
            }
            else if (string.Compare(rootDirectory.FullName, directory.Root.FullName, true) == 0)
            {
                OnAddedNewFolder(rootItem, parentInfo, newDirectoryInfo);
            }
        }
    }

    /// <summary>
    /// Only partitions whose subfolders have already been loaded are searched, and only if one of
    /// their logical drives holds the parent folder. For example, a drive named "C:" gives the
    /// prefix "C:\", which matches the root "C:\".
    /// </summary>
    private void OnAddedNewFolder(FolderTreeViewItem diskNodeItem, IDirectory parentDirectory, TreeNodeInfo parentInfo, TreeNodeDirectoryInfo newDirectoryInfo)
    {
        foreach (FolderTreeViewItem partitionNodeItem in diskNodeItem.Items.Cast<FolderTreeViewItem>())
        {
            if (partitionNodeItem.TreeNodeInfo is TreeNodePartitionInfoBase partitionInfo && partitionInfo.SubdirectoriesLoaded)
            {
                if (partitionInfo.Device.LogicalDrives.Any(d => parentDirectory.Root.FullName.StartsWith(d.Name + @"\", StringComparison.OrdinalIgnoreCase)))
                {
                    OnAddedNewFolder(partitionNodeItem, parentInfo, newDirectoryInfo);
                }
            }
        }
    }

    // Not using the OnMouseLeftButtonDown event from FolderTreeViewItem because the LeftClick event doesn't occur when the currently selected item
    // is clicked again
    bool IFolderTree.OnMouseLeftButtonDown(IFolderTreeItem treeViewItem)
    {
        // A partition whose deleted-item scan has not finished starts loading its contents instead
        // of a normal folder load. The wait cursor is set only when loading really started, and
        // that result goes back to the caller.
        if (treeViewItem.TreeNodeInfo is TreeNodePartitionInfoBase partitionInfo)
        {
            if (!partitionInfo.DataLoadingCompleted)
            {
                bool loadingStarted = partitionInfo.LoadContents(this, treeViewItem);
                if (loadingStarted) Mouse.OverrideCursor = Cursors.AppStarting;
                return loadingStarted;
            }
        }
        return treeViewItem.TreeNodeInfo.LoadDirectoryContents(this, treeViewItem);
    }

    /// <summary>
    /// Disables the tree and starts one loader for each child that still needs its subfolders. When
    /// there is nothing to load, the state is restored right away, because no completion handler
    /// would ever do it.
    /// </summary>
    void IFolderTree.OnFolderTreeItemExpanded(IFolderTreeItem treeItem)
    {
        Mouse.OverrideCursor = Cursors.AppStarting;
        IsEnabled = false;
        App.Current.SetStatusText(Properties.Resources.LoadingDirectories);
        OnLoadingData?.Invoke();

        IReadOnlyList<IFolderTreeItem> treeItems = GetSubdirectories(treeItem);
        if (treeItems.Count == 0)
        {
            Mouse.OverrideCursor = null;
            IsEnabled = true;
            App.Current.SetStatusText(Properties.Resources.Ready);
            OnLoadDataCompleted?.Invoke();
            return;
        }

        // The capacity is grown once ahead of the loop. For example, with Count 3, Capacity 4 and
        // 10 children, it becomes 13.
        if (_TreeLoaders.Capacity - _TreeLoaders.Count < treeItems.Count)
        {
            _TreeLoaders.Capacity = _TreeLoaders.Count + treeItems.Count;
        }
        foreach (IFolderTreeItem item in treeItems)
        {
            // Each child's existing items are cleared first, so a reload does not add the same
            // folders twice.
            item.ClearItems();
            var loader = new BackgroundWorker()
            {
                WorkerSupportsCancellation = true,
                WorkerReportsProgress = true
            };
            loader.DoWork += new DoWorkEventHandler(DirectoryLoadingDoWork);
            loader.ProgressChanged += new ProgressChangedEventHandler(DirectoryLoadingProgressChanged);
            loader.RunWorkerCompleted += new RunWorkerCompletedEventHandler(DirectoryLoadingRunWorkerCompleted);

            _TreeLoaders.Add(loader);

            // The request is passed as the worker argument and read back in
            // DirectoryLoadingDoWork.
            loader.RunWorkerAsync(new LoadSubdirectoriesRequest(item));
        }
    }

    /// <summary>
    /// Opens the tree along a path and selects its last folder. Only logical drive roots are
    /// searched. For "C:\Windows\System32", the root "C:\" is matched without regard to case, and
    /// the walk then looks for "Windows" and then "System32". A path without a root, such as a
    /// relative one, returns at once.
    /// </summary>
    internal async Task SetPathAsync(string path)
    {
        Mouse.OverrideCursor = Cursors.AppStarting;

        // Parse the path to identify the leading portion that corresponds to a rootDirectory
        string? rootName = Path.GetPathRoot(path);
        if (string.IsNullOrEmpty(rootName))
        {
            Mouse.OverrideCursor = null;
            return;
        }

        foreach (FolderTreeViewItem rootItem in Items.Cast<FolderTreeViewItem>())
        {
            if (rootItem.TreeNodeInfo is TreeNodeLogicalDriveInfo driveInfo)
            {
                if (string.Compare(driveInfo.GetDirectory()?.FullName, rootName, true) == 0)
                {
                    IList<string> folderNames = path.Substring(rootName.Length).Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                    if (!rootItem.IsExpanded)
                    {
                        // Expanding a node starts background loaders that disable the tree. Each
                        // step therefore waits, checking every 300 ms, until IsEnabled is true
                        // again before it touches the tree. Awaiting lets the completion handlers
                        // run on the UI thread in between.
                        while (!IsEnabled)
                        {
                            await Task.Delay(300);
                        }
                        rootItem.IsExpanded = true;
                    }
                    if (folderNames.Count == 0)
                    {
                        if (!rootItem.IsSelected)
                        {
                            while (!IsEnabled)
                            {
                                await Task.Delay(300);
                            }
                            rootItem.IsSelected = true;
                        }
                    }
                    else
                    {
                        await SetPathAsync(rootItem, folderNames, 0);
                    }
                    Mouse.OverrideCursor = null;
                    return;
                }
            }
        }

        Mouse.OverrideCursor = null;
    }

    /// <summary>
    /// Walks one folder name per level, matching header text without regard to case. The children
    /// it looks at must already exist, because they are created by the loaders the previous
    /// expansion started. When no child matches, the walk stops silently at that level.
    /// </summary>
    private async Task SetPathAsync(FolderTreeViewItem parentItem, IList<string> folderNames, int index)
    {
        if (index >= folderNames.Count) return;

        string folderName = folderNames[index];
        foreach (FolderTreeViewItem childItem in parentItem.Items.Cast<FolderTreeViewItem>())
        {
            if (string.Compare(childItem.GetHeaderText(), folderName, true) == 0)
            {
                if (!childItem.IsExpanded)
                {
                    while (!IsEnabled)
                    {
                        await Task.Delay(300);
                    }
                    childItem.IsExpanded = true;
                }
                // The last name both expands and selects its node, after the same wait for the
                // tree to be enabled.
                if (++index >= folderNames.Count)
                {
                    if (!childItem.IsSelected)
                    {
                        while (!IsEnabled)
                        {
                            await Task.Delay(300);
                        }
                        childItem.IsSelected = true;
                    }
                    return;
                }
                await SetPathAsync(childItem, folderNames, index);
                return;
            }
        }
    }

    /// <summary>
    /// Handles cancelling a currently running scan.
    /// </summary>
    /// <returns>True if scan is not busy or if cancelled. False if busy and user is asking to cancel starting a new action</returns>
    internal bool StopDeviceScan()
    {
        if (_DeviceScanner == null)
        {
            return true;
        }
        else if (_DeviceScanner.IsBusy)
        {
            if (App.Current.ShowMessageBox(string.Format(Properties.Resources.CancelScanConfirmationMsg, _DeviceScanner.Request.LocationName), Properties.Resources.ConfirmDlgBoxTitle,
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                // Selecting the item being scanned again keeps the selection on the scan that goes
                // on running.
                _DeviceScanner.Request.Item.IsSelected = true;
                return false;
            }

            // Stop asks the scanner to end. Each time WaitUntilStopped returns true, the user is
            // asked whether to keep waiting, and declining leaves the scanner in place and returns
            // false.
            _DeviceScanner.Stop(CancelWaitTimeInMs);
            while (_DeviceScanner.WaitUntilStopped(CancelWaitTimeInMs))
            {
                if (App.Current.ShowMessageBox(string.Format(Properties.Resources.WaitForScanCancellationToComplete, _DeviceScanner.Request.LocationName), Properties.Resources.ConfirmDlgBoxTitle,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    _DeviceScanner.Request.Item.IsSelected = true;
                    return false;
                }
            }
        }

        // Reached when no scan was busy or once the stop went through. The scanner is disposed,
        // and the progress bar, status, cursor and enabled state are reset.
        _DeviceScanner.Dispose();
        _DeviceScanner = null;

        App.Current.SetProgress(false, 0);
        App.Current.SetStatusText(Properties.Resources.Ready);
        Mouse.OverrideCursor = null;
        IsEnabled = true;
        return true;
    }

    /// <summary>
    /// Like StopDeviceScan, but without the first confirmation. If the user declines to keep
    /// waiting, the loop ends and the scanner is disposed and cleared anyway.
    /// </summary>
    internal void StopDeviceScanWithoutConfirmation()
    {
        if (_DeviceScanner == null)
        {
            return;
        }
        else if (_DeviceScanner.IsBusy)
        {
            _DeviceScanner.Stop(CancelWaitTimeInMs);
            while (_DeviceScanner.WaitUntilStopped(CancelWaitTimeInMs))
            {
                if (App.Current.ShowMessageBox(string.Format(Properties.Resources.WaitForScanCancellationToComplete, _DeviceScanner.Request.LocationName), Properties.Resources.ConfirmDlgBoxTitle,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    break;
                }
            }
        }

        _DeviceScanner.Dispose();
        _DeviceScanner = null;
    }

    /// <summary>
    /// Applies changed settings to the tree. It renames and removes network location nodes, adds or
    /// removes disk nodes, shows or hides system folders, and starts loaders for new network
    /// locations. It always returns true.
    /// </summary>
    internal bool Update(UpdateFolderTreeRequest request)
    {
        Mouse.OverrideCursor = Cursors.AppStarting;
        IsEnabled = false;
        OnLoadingData?.Invoke(); // UI issue: Explorer buttons didn't enable

        // Modified locations are found by comparing node display names with the setting's path,
        // ignoring case.
        foreach (NetLocationSetting modifiedLocation in request.ModifiedNetLocations)
        {
            FolderTreeViewItem? treeViewItem = Items.Cast<FolderTreeViewItem>().FirstOrDefault(i =>
            {
                TreeNodeNetLocationInfo? info = i.TreeNodeInfo as TreeNodeNetLocationInfo;
                return info != null && string.Compare(info.GetDisplayName(), modifiedLocation.Path, true) == 0;
            }); 
            if (treeViewItem != null) treeViewItem.Header = modifiedLocation.Path;
        }

        foreach (NetLocationSetting deletedLocation in request.DeletedNetLocations)
        {
            FolderTreeViewItem? treeViewItem = Items.Cast<FolderTreeViewItem>().FirstOrDefault(i =>
            {
                TreeNodeNetLocationInfo? info = i.TreeNodeInfo as TreeNodeNetLocationInfo;
                return info != null && string.Compare(info.GetDisplayName(), deletedLocation.Path, true) == 0;
            });
            if (treeViewItem != null) Items.Remove(treeViewItem);
        }

        // IncludePhysicalDisks has three states: false removes the disk root nodes, true adds them
        // through LoadPhysicalDisks, and null leaves them unchanged.
        if (request.IncludePhysicalDisks == false)
        {
            foreach (var treeViewItem in Items.Cast<FolderTreeViewItem>().Where(i => i.TreeNodeInfo is TreeNodeDiskInfo).ToList())
            {
                Items.Remove(treeViewItem);
            }
        }
        else if (request.IncludePhysicalDisks == true)
        {
            LoadPhysicalDisks();
        }

        // Visibility is applied to the children of each root, not to the roots themselves. A null
        // value leaves visibility unchanged.
        if (request.IncludeSystemFiles != null)
        {
            foreach (FolderTreeViewItem item in Items.Cast<FolderTreeViewItem>())
            {
                ShowSystemFiles(item.Items.Cast<FolderTreeViewItem>(), (bool)request.IncludeSystemFiles);
            }
        }

        // With no new locations, no loader will finish later, so the tree is enabled here.
        if (request.NewNetLocations.Count == 0)
        {
            Mouse.OverrideCursor = null;
            IsEnabled = true;
            OnLoadDataCompleted?.Invoke();
            return true;
        }

        // The loaders are started before they are added to _TreeLoaders. This method runs on the
        // UI thread, so their completion handlers run only after it has returned, by which time
        // the list holds them.
        var treeLoaders = new List<BackgroundWorkerBase>(request.NewNetLocations.Count);
        LoadNetworkLocations(treeLoaders, request.NewNetLocations);
        foreach (BackgroundWorkerBase loader in treeLoaders)
        {
            loader.RunWorkerAsync();
        }
        _TreeLoaders.AddRange(treeLoaders);
        return true;
    }

    ///////////////////////////////////////////////////////////////////////////////////////////
    //                                     Event Handlers                                 /////
    ///////////////////////////////////////////////////////////////////////////////////////////

    private void AddNetLocation_Click(object sender, RoutedEventArgs e) => App.Current.ShowAddNetLocationDlg();

    /// <summary>
    /// Closing the menu removes the gray highlight from the right-clicked node.
    /// </summary>
    private void ContextMenu_ContextMenuClosing(object sender, ContextMenuEventArgs e) => SetLastRightClickedItem(null);

    /// <summary>
    /// Sets which context menu items are visible for the node under the mouse. Every visible item
    /// gets that node in its Tag, so the click handlers can find the node without looking it up
    /// again.
    /// </summary>
    private void ContextMenu_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Copy is offered for folder, deleted-folder, partition and deleted-partition nodes that
        // resolve to a directory. Every other case collapses the item.
        static void SetVisibilityOfCopyFolderMenuItem(FolderTreeViewItem treeViewItem, MenuItem mi)
        {
            if (treeViewItem.TreeNodeInfo is TreeNodeDirectoryInfo directoryInfo)
            {
                if (directoryInfo.GetDirectory() != null)
                {
                    mi.Visibility = Visibility.Visible;
                    mi.Tag = treeViewItem;
                    return;
                }
            }
            else if (treeViewItem.TreeNodeInfo is TreeNodeDeletedDirectoryInfo deletedDirectoryInfo)
            {
                if (deletedDirectoryInfo.GetDirectory() != null)
                {
                    mi.Visibility = Visibility.Visible;
                    mi.Tag = treeViewItem;
                    return;
                }
            }
            else if (treeViewItem.TreeNodeInfo is TreeNodePartitionInfo partition)
            {
                if (partition.GetDirectory() != null)
                {
                    mi.Visibility = Visibility.Visible;
                    mi.Tag = treeViewItem;
                    return;
                }
            }
            else if (treeViewItem.TreeNodeInfo is TreeNodeDeletedPartitionInfo deleedPartition && deleedPartition.GetDirectory() != null)
            {
                mi.Visibility = Visibility.Visible;
                mi.Tag = treeViewItem;
                return;
            }

            mi.Visibility = Visibility.Collapsed;
        }

        // Stop-scan is offered only on disk or volume nodes that are being scanned now.
        void SetVisibilityOfStopScan4DeletedFileMenuItem(FolderTreeViewItem treeViewItem, MenuItem mi)
        {
            if (treeViewItem.TreeNodeInfo is TreeNodeDiskInfo diskInfo)
            {
                mi.Visibility = IsScanningDevice(diskInfo) ? Visibility.Visible : Visibility.Collapsed;
                mi.Tag = treeViewItem;
            }
            else if (treeViewItem.TreeNodeInfo is TreeNodeVolumeInfo volumeInfo)
            {
                mi.Visibility = IsScanningDevice(volumeInfo) ? Visibility.Visible : Visibility.Collapsed;
                mi.Tag = treeViewItem;
            }
            else
            {
                mi.Visibility = Visibility.Collapsed;
            }
        }

        // Scan is offered only on disk nodes that are not being scanned. Volume and partition
        // nodes never show it.
        void SetVisibilityOfScan4DeletedFileMenuItem(FolderTreeViewItem treeViewItem, MenuItem mi)
        {
            if (treeViewItem.TreeNodeInfo is TreeNodeDiskInfo diskInfo)
            {
                mi.Visibility = IsScanningDevice(diskInfo) ? Visibility.Collapsed : Visibility.Visible;
                mi.Tag = treeViewItem;
            }
            else
            {
                mi.Visibility = Visibility.Collapsed;
            }
        }

        if (TryGetFolderTreeViewItem(e.Source, out FolderTreeViewItem? treeViewItem))
        {
            // The clicked node gets a gray highlight while the menu is open.
            SetLastRightClickedItem(treeViewItem);

            // A node whose Tag holds network location info offers only delete and properties.
            if (treeViewItem.Tag is TreeNodeNetLocationInfo)
            {
                foreach (MenuItem mi in ContextMenu.Items)
                {
                    string miName = mi.Name;
                    if (miName == "DeleteNetworkLocation" || miName == "TreeNodeProperties")
                    {
                        mi.Visibility = Visibility.Visible;
                        mi.Tag = treeViewItem;
                    }
                    else
                    {
                    mi.Visibility = Visibility.Collapsed;
                }
            }
        }
            else
            {
                foreach (MenuItem mi in ContextMenu.Items)
                {
                    string miName = mi.Name;
                    switch (miName)
                    {
                        case "TreeNodeProperties":
                            mi.Visibility = Visibility.Visible;
                            mi.Tag = treeViewItem;
                            break;
                        case "Scan4DeletedFiles":
                            SetVisibilityOfScan4DeletedFileMenuItem(treeViewItem, mi);
                            break;
                        case "StopScan4DeletedFiles":
                            SetVisibilityOfStopScan4DeletedFileMenuItem(treeViewItem, mi);
                            break;
                        case "CopyFolder":
                            SetVisibilityOfCopyFolderMenuItem(treeViewItem, mi);
                            break;
                        default:
                            mi.Visibility = Visibility.Collapsed;
                            break;
                    }
                }
            }
        }
        else
        {
            // A click on empty space hides all node-specific items and shows the general ones. The
            // physical disk toggle is checked only when the setting is exactly true.
            SetLastRightClickedItem(null);

            foreach (MenuItem mi in ContextMenu.Items)
            {
                string miName = mi.Name;
                if (miName == "DeleteNetworkLocation" ||
                    miName == "Scan4DeletedFiles" || miName == "StopScan4DeletedFiles" ||
                    miName == "TreeNodeProperties" || miName == "CopyFolder")
                {
                    mi.Visibility = Visibility.Collapsed;
                }
                else
                {
                    if (mi.Name == "IncPhysicalDiskInfoMenuItemHeader")
                        mi.IsChecked = App.Current.UserSettings.IncludePhysicalDiskInfo == true;
                    mi.Visibility = Visibility.Visible;
                }
            }
        }
    }

    /// <summary>
    /// Removes a network location from the settings and from the tree. The menu item's Tag must
    /// hold a network location node.
    /// </summary>
    private void DeleteNetworkLocation_Click(object sender, RoutedEventArgs e)
    {
        if (e.Source is not MenuItem miDeleteNetworkLocation) return;
        if (miDeleteNetworkLocation.Tag is not FolderTreeViewItem treeViewItem) return;
        if (treeViewItem.TreeNodeInfo is not TreeNodeNetLocationInfo) return;

        // Remove the location from settings
        App.Current.UserSettings.NetworkLocations.RemoveAll(l => string.Compare(l.Path, treeViewItem.GetHeaderText(), true) == 0);
        try
        {
            App.Current.SettingsManager.SaveSettings(App.Current.UserSettings);
            // The node is removed only after the settings were saved. When the save throws, the
            // node stays and an error is shown.
            Items.Remove(treeViewItem);
        }
        catch (Exception settingsEx)
        {
            App.Current.ShowMessageBox(Properties.Resources.UnableToSaveSettings + "\r\n" + settingsEx.Message, Properties.Resources.WindowsErrorTitle,
                    MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Runs once the control is loaded. It reads the disks through WMI, builds the root nodes and
    /// their loaders, and starts them. The designer skips all of this. An error is shown and
    /// loading ends when no disk has a lettered drive or volume, no network location is set, and
    /// physical disks are not to be shown.
    /// </summary>
    private async void FolderTree_Loaded(object sender, RoutedEventArgs e)
    {
        if (DesignerProperties.GetIsInDesignMode(this)) return;

        App.Current.SetStatusText(Properties.Resources.LoadingDirectories);
        Mouse.OverrideCursor = Cursors.Wait;
        IsEnabled = false;

        _Disks = await GetPhysicalDisksAsync();
        if (!_Disks.Any(d => d.PartitionList.Any(p => p.LogicalDrives.Count > 0) ||
            d.VolumeList.Any(v => !string.IsNullOrEmpty(v.DriveLetter))) && App.Current.UserSettings.NetworkLocations.Count == 0)
        {
            if (App.Current.UserSettings.IncludePhysicalDiskInfo != true)
            {
                Mouse.OverrideCursor = null;
                IsEnabled = true;
                App.Current.SetStatusText(Properties.Resources.Ready);
                App.Current.ShowMessageBox(Properties.Resources.UnableToRetrieveDrives, Properties.Resources.WindowsErrorTitle,
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }

        OnLoadingData?.Invoke(); // UI issue: Explorer buttons didn't enable.

        // Count the number of loaders to create
        var treeLoaders = new List<BackgroundWorkerBase>(_Disks.Sum(d => d.PartitionList.Sum(p => p.LogicalDrives.Count) +
            d.VolumeList.Count(v => !string.IsNullOrEmpty(v.DriveLetter))));
        LoadLogicalDrives(treeLoaders);

        if (App.Current.UserSettings.IncludePhysicalDiskInfo == true)
        {
            // Physical disk nodes get no loader. Their partitions are loaded when they are clicked
            // or scanned.
            LoadPhysicalDisks();
        }

        if (App.Current.UserSettings.NetworkLocations.Count > 0)
        {
            var locations = App.Current.UserSettings.NetworkLocations;
            LoadNetworkLocations(treeLoaders, locations);
        }

        // The set of running loaders is replaced with this batch.
        _TreeLoaders = treeLoaders.Cast<BackgroundWorker>().ToList();

        // if the app was launched with a request, then initialize the hierarchy in the tree; with
        // no loader to complete, the tree is enabled here
        if (_TreeLoaders.Count == 0)
        {
            CheckStartupRequest();
            IsEnabled = true;
            Mouse.OverrideCursor = null;
            OnLoadDataCompleted?.Invoke();
            App.Current.SetStatusText(Properties.Resources.Ready);
        }
        // The loaders start only after _TreeLoaders holds them, so each completion handler finds
        // its worker in the list.
        for (int i = 0; i < treeLoaders.Count; ++i)
        {
            treeLoaders[i].RunWorkerAsync();
        }
    }

    /// <summary>
    /// Acts once on a startup request for a disk or partition scan, after the tree has loaded. The
    /// request is cleared before acting, so later completion handlers calling this again do
    /// nothing.
    /// </summary>
    private void CheckStartupRequest()
    {
        // Looks for a partition among the root nodes and among the children of disk nodes,
        // matching the device path. A request without an offset matches any offset, so the first
        // partition on that path is used. With an offset of 1048576, only the partition at that
        // offset matches.
        FolderTreeViewItem? GetPartitionOnDiskToScan(StartupRequest request)
        {
            foreach (FolderTreeViewItem rootItem in Items.Cast<FolderTreeViewItem>())
            {
                if (rootItem.TreeNodeInfo is TreeNodePartitionInfo rootPartitionInfo && rootPartitionInfo.Device.Path == request.Location
                    && (request.PartitionOffset ?? rootPartitionInfo.Device.PartitionOffset) == rootPartitionInfo.Device.PartitionOffset)
                {
                    return rootItem;
                }
                if (rootItem.TreeNodeInfo is TreeNodeDiskInfo)
                {
                    foreach (FolderTreeViewItem childItem in rootItem.Items.Cast<FolderTreeViewItem>())
                    {
                        if (childItem.TreeNodeInfo is TreeNodePartitionInfo childPartitionInfo && childPartitionInfo.Device.Path == request.Location
                            && (request.PartitionOffset ?? childPartitionInfo.Device.PartitionOffset) == childPartitionInfo.Device.PartitionOffset)
                        {
                            return childItem;
                        }
                    }
                }
            }
            return null;
        }

        StartupRequest? startupRequest = App.Current.StartupRequest;
        if (startupRequest == null) return;
        App.Current.StartupRequest = null; // Only honor the startup request once.

        // Dlg boxes can't be shown from Loaded event, must do this.
        Dispatcher.BeginInvoke(() =>
        {
            switch (startupRequest.ActionName)
            {
                case "ScanDisk":
                    // The disk node is matched by its WMI path against the requested location.
                    FolderTreeViewItem? diskItem = Items.Cast<FolderTreeViewItem>().FirstOrDefault(i => i.TreeNodeInfo is TreeNodeDiskInfo diskInfo && diskInfo.Disk.DiskDrive.Path.Path == startupRequest.Location);
                    if (diskItem != null)
                    {
                        diskItem.IsExpanded = true;
                        diskItem.IsSelected = true;
                        ScanForDeletedFilesOnDrive(diskItem);
                    }
                    else App.Current?.ShowMessageBox(string.Format(Properties.Resources.FolderTreeView_CannotFindDisk, startupRequest.Location), Properties.Resources.FolderTreeView_Title,
                            MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                case "ScanPartition":
                    FolderTreeViewItem? partitionItem = GetPartitionOnDiskToScan(startupRequest);
                    if (partitionItem?.TreeNodeInfo is TreeNodePartitionInfo partitionInfo)
                    {
                        if (!partitionInfo.DataLoadingCompleted)
                        {
                            // The node is opened and selected only when loading really started. A
                            // partition whose data is already loaded is left as it is, without a
                            // message.
                            if (partitionInfo.LoadContents(this, partitionItem))
                            {
                                ExpandAllParents(partitionItem.Parent as FolderTreeViewItem);
                                partitionItem.IsExpanded = true;
                                partitionItem.IsSelected = true;
                                partitionItem.ExpandSubtree();
                                Mouse.OverrideCursor = Cursors.AppStarting;
                            }
                        }
                    }
                    else
                    {
                        App.Current?.ShowMessageBox(string.Format(Properties.Resources.FolderTreeView_CannotFindParition, startupRequest.Location), Properties.Resources.FolderTreeView_Title,
                                MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                    break;
            }
        });
    }

    private void ExpandAllParents(FolderTreeViewItem? parentTreeViewItem)
    {
        if (parentTreeViewItem == null) return;
        while (parentTreeViewItem.Parent is FolderTreeViewItem parentParentTreeViewItem) ExpandAllParents(parentParentTreeViewItem);
        parentTreeViewItem.IsExpanded = true;
    }

    /// <summary>
    /// Shows an information message instead of copying. Nodes without a directory do nothing.
    /// </summary>
    private void TreeItemCopyFolder_Click(object sender, RoutedEventArgs e)
    {
        if (e.Source is not MenuItem miProperties) return;
        if (miProperties.Tag is not FolderTreeViewItem treeViewItem) return;
        if (treeViewItem.GetDirectory() == null) return;

        App.Current?.ShowMessageBox(Properties.Resources.FolderTreeView_ProVersionOnly, Properties.Resources.FolderTreeView_ProVersionOnlyTitle, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void TreeItemScanforDeletedFiles_Click(object sender, RoutedEventArgs e)
    {
        if (e.Source is not MenuItem miScanforDeletedFiles) return;
        if (miScanforDeletedFiles.Tag is not FolderTreeViewItem treeViewItem) return;

        ScanForDeletedFilesOnDrive(treeViewItem);
    }

    /// <summary>
    /// Starts a deleted-item scan on a disk node. Nothing happens when the same location is already
    /// being scanned. When old results are present, the user must agree to clear them, and any
    /// other running scan must be stopped first. The scanner is subscribed to every event,
    /// including the partition events.
    /// </summary>
    private void ScanForDeletedFilesOnDrive(FolderTreeViewItem treeViewItem)
    {
        // If in the process of scanning for deleted files, then skip
        if (_DeviceScanner != null && _DeviceScanner.IsBusy && _DeviceScanner.Request.LocationName == treeViewItem.GetHeaderText())
        {
            return;
        }

        if (treeViewItem.NeedToClearContents())
        {
            // Answering No keeps the existing results and the scan that is running.
            if (App.Current.ShowMessageBox(Properties.Resources.FolderTreeView_Clear_Contents_Warning, Properties.Resources.FolderTreeView_Clear_Contents_DlgTitle,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No) return;

            // If the user already scanning another disk or partition and user doesn't confirm to cancel it,
            // then cancel scanning the current disk or partition.
            if (!StopDeviceScan()) return;

            treeViewItem.ClearScanResults();
        }
        else if (! StopDeviceScan()) return;

        var loadRequest = new ScanDevice4DeletedFilesRequest(treeViewItem);
        // Checked before any status or progress change, so a refusal leaves the UI untouched.
        if (!App.Current.CanPreviewDeviceContents(loadRequest)) return;

        App.Current.SetStatusText(Properties.Resources.Scanning4DeletedDirectoriesAndFiles);
        App.Current.SetProgress(true, 0);

        var diskScanner = new DiskScanner(loadRequest);
        diskScanner.OnCancelled += OnDeviceScanCancelled;
        diskScanner.OnAddDeletedDirectory += AddDeletedDirectory;
        diskScanner.OnAddDeletedFile += AddDeletedFile;
        diskScanner.OnAddDeletedPartition += AddDeletedPartition;
        diskScanner.OnUpdatePartition += UpdatePartition;
        diskScanner.OnAddDeletedPartitionCompleted += AddDeletedPartitionCompleted;
        diskScanner.OnCompleted += OnCompletedDeviceScan;
        _DeviceScanner = diskScanner;
        // The scanner is already running when the preview is requested. If the preview fails, the
        // scan is stopped without asking, and progress and status are reset.
        _DeviceScanner.Run();

        if (!App.Current.PreviewDeviceContents(loadRequest))
        {
            StopDeviceScanWithoutConfirmation();
            App.Current.SetProgress(false, 0);
            App.Current.SetStatusText(Properties.Resources.Ready);
            return;
        }
        Mouse.OverrideCursor = Cursors.AppStarting;
        treeViewItem.IsSelected = true;
    }

    /// <summary>
    /// Marks a partition node as loaded once the scanner reports it. After that, a click on it
    /// loads folders normally instead of starting LoadContents again.
    /// </summary>
    private void UpdatePartition(DeviceScanner deviceScanner, UpdatePartitionRequest request)
    {
        if (deviceScanner != _DeviceScanner) return;

        var treeItem = request.DiskItem.Items.FirstOrDefault(i =>
        {
            return i.TreeNodeInfo is TreeNodePartitionInfoBase partitionInfoBase && partitionInfoBase.Device == request.Partition;
        });
        if (treeItem?.TreeNodeInfo is TreeNodePartitionInfoBase partitionInfoBase1) partitionInfoBase1.DataLoadingCompleted = true;
    }

    private void TreeItemStopScanforDeletedFiles_Click(object sender, RoutedEventArgs e)
    {
        if (e.Source is not MenuItem miProperties) return;
        if (miProperties.Tag is not FolderTreeViewItem treeViewItem) return;

        // Only disk and volume nodes can stop a scan. The result of StopDeviceScan is not used.
        if (treeViewItem.TreeNodeInfo is not TreeNodeDiskInfo && treeViewItem.TreeNodeInfo is not TreeNodeVolumeInfo) return;

        StopDeviceScan();
    }

    /// <summary>
    /// Saves the new state of the physical disk toggle first. When the save fails, the tree is left
    /// unchanged. Turning it on adds the disk nodes right away. Turning it off removes disk and
    /// partition root nodes, and if the selected node was one of them, the first remaining root's
    /// folder is shown instead.
    /// </summary>
    private void ToggleIncludeVolumesWithoutDriveLetters_Click(object sender, RoutedEventArgs e)
    {
        if (e.Source is not MenuItem miIncVolumes || miIncVolumes.Name != "IncPhysicalDiskInfoMenuItemHeader") return;

        try
        {
            App.Current.UserSettings.IncludePhysicalDiskInfo = miIncVolumes.IsChecked;
            App.Current.SettingsManager.SaveSettings(App.Current.UserSettings);
        }
        catch (Exception settingsEx)
        {
            App.Current.ShowMessageBox(Properties.Resources.UnableToSaveSettings + "\r\n" + settingsEx.Message, Properties.Resources.WindowsErrorTitle,
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        Mouse.OverrideCursor = Cursors.Wait;
        IsEnabled = false;
        App.Current.SetStatusText(Properties.Resources.LoadingPhysicalDrives);

        if (App.Current.UserSettings.IncludePhysicalDiskInfo == true)
        {
            OnLoadingData?.Invoke(); // UI issue: Explorer buttons didn't enable
            LoadPhysicalDisks();
            Mouse.OverrideCursor = null;
            IsEnabled = true;
            OnLoadDataCompleted?.Invoke();
            App.Current.SetStatusText(Properties.Resources.Ready);
        }
        else
        {
            bool selectedItemRemoved = false;
            List<FolderTreeViewItem> treeViewItems = new List<FolderTreeViewItem>();
            foreach (var item in Items)
            {
                if (item is FolderTreeViewItem treeViewItem &&
                    (treeViewItem.TreeNodeInfo is TreeNodeDiskInfo || treeViewItem.TreeNodeInfo is TreeNodePartitionInfo))
                {
                    treeViewItems.Add(treeViewItem);
                    if (treeViewItem.IsSelected) selectedItemRemoved = true;
                }
            }
            foreach (FolderTreeViewItem item in treeViewItems)
            {
                Items.Remove(item);
            }

            // When the removed nodes did not include the selected one, or no root has a directory,
            // only the UI state is restored.
            if (!selectedItemRemoved || !GetNextRootNodeDirectoryToShow(out FolderTreeViewItem? rootNode, out IDirectory? directory))
            {
                Mouse.OverrideCursor = null;
                IsEnabled = true;
                App.Current.SetStatusText(Properties.Resources.Ready);
                return;
            }
            LoadDirectoryFilesRequest request = new LoadDirectoryFilesRequest(rootNode, directory);
            if (!App.Current.CanPreviewDirectory(request) || !App.Current.PreviewDirectory(request))
            {
                App.Current.SetStatusText(Properties.Resources.Ready);
            }
            IsEnabled = true;
            Mouse.OverrideCursor = null;
            return;
        }
    }

    /// <summary>
    /// Only the first root node is considered. False comes back when the tree is empty or that node
    /// has no directory.
    /// </summary>
    private bool GetNextRootNodeDirectoryToShow([MaybeNullWhen(false)] out FolderTreeViewItem rootNode, [MaybeNullWhen(false)] out IDirectory directory)
    {
        if (Items.Count == 0)
        {
            rootNode = null;
            directory = null;
            return false;
        }

        rootNode = Items[0] as FolderTreeViewItem;
        if (rootNode?.TreeNodeInfo is not TreeNodeInfo info)
        {
            rootNode = null;
            directory = null;
            return false;
        }

        directory = info.GetDirectory();
        return directory != null;
    }

    private void TreeItemProperties_Click(object sender, RoutedEventArgs e)
    {
        if (e.Source is not MenuItem miProperties) return;
        if (miProperties.Tag is not FolderTreeViewItem treeViewItem) return;

        // The dialog is modal and owned by the main window, and it shows the node's full name and
        // properties.
        var propertiesDlg = new PropertiesDlg() { Owner = System.Windows.Application.Current.MainWindow };
        TreeNodeInfo treeNodeInfo = treeViewItem.TreeNodeInfo;
        propertiesDlg.PropertiesPanel.FolderPath.Text = treeNodeInfo.GetFullName();
        propertiesDlg.PropertiesPanel.SetProperties(treeNodeInfo.GetProperties());
        propertiesDlg.ShowDialog();
    }

    ///////////////////////////////////////////////////////////////////////////////////////////
    //                                   Background Workers                               /////
    ///////////////////////////////////////////////////////////////////////////////////////////

    private void DriveLoadingRunWorkerCompleted(object? sender, RunWorkerCompletedEventArgs e)
    {
        // Runs on the UI thread for drive, volume and network location loaders. A root is marked
        // loaded only when the loader was not cancelled and set a result. When the last loader
        // finishes, the startup request is acted on and the tree is enabled again.
        BackgroundWorker worker = (BackgroundWorker)sender!;
        _TreeLoaders.Remove(worker);

        if (!e.Cancelled && e.Result is TreeNodeInfo treeNodeInfo)
        {
            treeNodeInfo.SubdirectoriesLoaded = true;
            App.Current.AddLogEntry(new LogEntry(Properties.Resources.FinishedLoadingRootLevelDirectories, Microsoft.Extensions.Logging.LogLevel.Information) { Tag = treeNodeInfo.GetFullName() });
        }

        // if the app was launched with a request, then initialize the hierarchy in the tree after loading drives & directories
        if (_TreeLoaders.Count == 0)
        {
            CheckStartupRequest();
            IsEnabled = true;
            Mouse.OverrideCursor = null;
            OnLoadDataCompleted?.Invoke();
            App.Current.SetStatusText(Properties.Resources.Ready);
        }
    }

    private void DriveLoadingProgressChanged(object? sender, ProgressChangedEventArgs e)
    {
        // Progress state can be an AddDirectoryError, an AddNetLocationError or an
        // AddDirectoryRequest. Any other non-null state is treated as an AddDirectoryRequest.
        if (e.UserState == null) return;

        AddDirectoryError? directoryError = e.UserState as AddDirectoryError;
        if (directoryError != null)
        {
            // A root that failed to list its folders turns red, and its tooltip shows the error.
            // An existing tooltip is reused.
            if (directoryError.Parent is FolderTreeViewItem treeViewItem)
            {
                treeViewItem.Foreground = Brushes.Red;
                ToolTip? tooltip = treeViewItem.ToolTip as ToolTip;
                if (tooltip == null)
                {
                    tooltip = new ToolTip()
                    {
                        IsEnabled = true
                    };
                    treeViewItem.ToolTip = tooltip;
                }
                tooltip.Content = directoryError.Error.Message;
                App.Current.AddLogEntry(new LogEntry(Properties.Resources.UnableToLoadDirectorties + " " + directoryError.Error.Message, Microsoft.Extensions.Logging.LogLevel.Error)
                { Tag = treeViewItem.GetHeaderText() });
            }
            return;
        }

        AddNetLocationError? netLocationError = e.UserState as AddNetLocationError;
        if (netLocationError != null)
        {
            // A network location that failed to open has no node, so only a log entry is written.
            App.Current.AddLogEntry(new LogEntry(Properties.Resources.NetLocationTitle + " " + netLocationError.Error.Message, Microsoft.Extensions.Logging.LogLevel.Error)
                { Tag = netLocationError.Setting.Path ?? "" });
            return;
        }

        AddDirectoryRequest? request = e.UserState as AddDirectoryRequest;
        TreeNodeDirectoryInfo treeNodeInfo = new TreeNodeDirectoryInfo(request!.Directory);
        FolderTreeViewItem treeNodeItem = new FolderTreeViewItem(this, treeNodeInfo);
        // A system folder is added but collapsed while the setting excludes system files.
        if ((request.Directory.Attributes & FileAttributes.System) == FileAttributes.System && !App.Current.UserSettings.IncludeSystemFiles)
        {
            treeNodeItem.Visibility = Visibility.Collapsed;
        }
        request.Parent.AddItem(treeNodeItem);
        // 100 is reached only with the last subfolder, so this log entry marks the end of the
        // root's folder list.
        if (e.ProgressPercentage == 100)
        {
            App.Current.AddLogEntry(new LogEntry(Properties.Resources.AllDirectoriesLoaded, Microsoft.Extensions.Logging.LogLevel.Information) { Tag = request.Parent.LocationName });
        }
    }

    private void DriveLoadingDoWork(object? sender, DoWorkEventArgs e)
    {
        // Runs on a worker thread. It picks the root directory, the node and the result from the
        // request type, then reports each subfolder through ReportProgress so that nodes are
        // created on the UI thread. An argument of any other type throws, which ends the worker
        // with an error.
        BackgroundWorker worker = (BackgroundWorker)sender!;
        IDirectory rootDirectory;
        IFolderTreeItem treeItem;
        if (e.Argument is LoadDriveRequest driveRequest)
        {
            rootDirectory = driveRequest.Drive.RootDirectory;
            treeItem = driveRequest.DriveItem;
            // The result is set before the folders are listed, so even a root with no subfolders
            // is marked loaded on completion.
            e.Result = driveRequest.TreeNodeInfo;
        }
        else if (e.Argument is LoadVolumeRequest volumeRequest)
        {
            rootDirectory = volumeRequest.Volume.RootDirectory;
            treeItem = volumeRequest.DriveItem;
            e.Result = volumeRequest.TreeNodeInfo;
        }
        else if (e.Argument is LoadNetLocationRequest netLocationRequest && !string.IsNullOrEmpty(netLocationRequest.NetLocationSetting.Path))
        {
            try
            {
                rootDirectory = new RootDirectoryInfo(netLocationRequest.NetLocationSetting.Path!);
                // The network location node has to be created and added on the UI thread, so
                // Dispatcher.Invoke is used. If that or the directory creation throws, an error is
                // reported and no folders are loaded.
                treeItem = Dispatcher.Invoke(() => {
                    TreeNodeNetLocationInfo treeNodeInfo = new TreeNodeNetLocationInfo(netLocationRequest.NetLocationSetting.Path!, rootDirectory);
                    FolderTreeViewItem treeNodeItem = new FolderTreeViewItem(this, treeNodeInfo);
                    Items.Add(treeNodeItem);
                    e.Result = treeNodeInfo;
                    return treeNodeItem;
                });
            }
            catch (Exception ex)
            {
                worker.ReportProgress(0, new AddNetLocationError(netLocationRequest.NetLocationSetting, ex));
                return;
            }
        }
        else
        {
            throw new ArgumentException("Unexpected argument type.", "e");
        }

        IReadOnlyList<IDirectory> subdirectories;
        try
        {
            subdirectories = rootDirectory.GetDirectories();
        }
        catch (Exception ex)
        {
            // A failure to list folders is reported with the node, so the progress handler can
            // mark it red. The result was already set, so the root still counts as loaded.
            worker.ReportProgress(0, new AddDirectoryError(treeItem, ex));
            return;
        }
        if (subdirectories == null || subdirectories.Count == 0) return;

        // Populate subdirectories
        int percentProgress = 0;
        foreach (var item in subdirectories)
        {
            if (worker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }
            // Integer division spreads the percentage over the folders. For example, 3 subfolders
            // report 33, 66 and 100. Cancellation is checked before each report.
            worker.ReportProgress(++percentProgress * 100 / subdirectories.Count, new AddDirectoryRequest(treeItem, item));
        }
    }

    private void OnDeviceScanCancelled(DeviceScanner deviceScanner, LoadDeviceContentsRequest request, Exception? ex)
    {
        if (deviceScanner != _DeviceScanner) return;

        // The request gets every message in the exception chain. The cursor is reset even when
        // there is no exception.
        if (ex != null) request.OnCancelledLoadingData(ex.GetAllMessages());
        OnLoadDataCompleted?.Invoke();
        Mouse.OverrideCursor = null;
    }

    private void OnCompletedDeviceScan(DeviceScanner deviceScanner, LoadDeviceContentsRequest request)
    {
        if (deviceScanner != _DeviceScanner) return;

        // OnCompletedLoadingData runs before OnLoadDataCompleted, so the request's own state is
        // settled before listeners react.
        request.OnCompletedLoadingData();
        OnLoadDataCompleted?.Invoke();
        Mouse.OverrideCursor = null;    // Must be in dispatchter thread
    }

    private void DirectoryLoadingRunWorkerCompleted(object? sender, RunWorkerCompletedEventArgs e)
    {
        // Handles the end of the per-child loaders started on expand. A cancelled load is only
        // logged, and the node stays marked as not loaded.
        BackgroundWorker? worker = sender as BackgroundWorker;
        if (worker == null) return;

        _TreeLoaders.Remove(worker);

        TreeNodeDirectoryInfo? treeNodeInfo = e.Result as TreeNodeDirectoryInfo;
        if (treeNodeInfo != null)
        {
            if (!e.Cancelled)
            {
                treeNodeInfo.SubdirectoriesLoaded = true;
                App.Current.AddLogEntry(new LogEntry(Properties.Resources.FinishedLoadingSubdirectories, Microsoft.Extensions.Logging.LogLevel.Debug) { Tag = treeNodeInfo.GetFullName() });
            }
            else
            {
                App.Current.AddLogEntry(new LogEntry(Properties.Resources.LoadingOfSubdirectoriesCancelled, Microsoft.Extensions.Logging.LogLevel.Information) { Tag = treeNodeInfo.GetFullName() });
            }
        }

        // if startup request not done, then try to initialize the hierarchy in the tree after loading drives & directories
        if (_TreeLoaders.Count == 0)
        {
            CheckStartupRequest();
            IsEnabled = true;
            Mouse.OverrideCursor = null;
            OnLoadDataCompleted?.Invoke();
            App.Current.SetStatusText(Properties.Resources.Ready);
        }
    }

    private void DirectoryLoadingProgressChanged(object? sender, ProgressChangedEventArgs e)
    {
        // Errors are shown on the node. Add requests become child nodes, with system folders
        // collapsed while the setting excludes them.
        if (e.UserState == null) return;

        AddSubdirectoryError? directoryError = e.UserState as AddSubdirectoryError;
        if (directoryError != null)
        {
            ProcessAddSubdirectoryError(directoryError);
            return;
        }
        
        AddSubdirectoryRequest? request = e.UserState as AddSubdirectoryRequest;
        if (request == null) return;

        TreeNodeDirectoryInfo treeNodeInfo = new TreeNodeDirectoryInfo(request.Directory);
        FolderTreeViewItem treeNodeItem = new FolderTreeViewItem(this, treeNodeInfo);
        if ((request.Directory.Attributes & FileAttributes.System) == FileAttributes.System && !App.Current.UserSettings.IncludeSystemFiles)
        {
            treeNodeItem.Visibility = Visibility.Collapsed;
        }
        request.Parent.AddItem(treeNodeItem);
    }

    private void DirectoryLoadingDoWork(object? sender, DoWorkEventArgs e)
    {
        BackgroundWorker? worker = sender as BackgroundWorker;
        if (worker == null) return;

        // Any other argument type leaves the worker finishing with no result.
        var argument = e.Argument as LoadSubdirectoriesRequest;
        if (argument != null)
        {
            ProcessLoadSubdirectoryRequest(e, worker, argument);
        }
    }

    ///////////////////////////////////////////////////////////////////////////////////////////
    //                                   Private Methods                                  /////
    ///////////////////////////////////////////////////////////////////////////////////////////

    private bool IsScanningDevice(TreeNodeDeviceInfo deviceInfo)
    {
        // A device counts as scanning when its own Scanning flag is set, or when the current
        // scanner is busy with this very node info.
        if (deviceInfo.Scanning) return true;
        return _DeviceScanner != null && _DeviceScanner.IsBusy && _DeviceScanner.Request.TreeNodeInfo == deviceInfo;
    }

    /// <summary>
    /// Queries WMI on a thread-pool thread. It reads Win32_DiskDrive for the disks, adds their
    /// health, then reads Win32_Volume. Volumes are attached only to dynamic disks. A volume
    /// without a DeviceID, without a matching disk, or one that throws, is logged and skipped.
    /// </summary>
    private static async Task<IReadOnlyList<DiskInfo>> GetPhysicalDisksAsync()
    {
        // Physical disks must be loaded in order to access local partitions
        return await Task.Run(() =>
        {
            List<DiskInfo> disks = new List<DiskInfo>();
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_DiskDrive");
            foreach (ManagementObject item in searcher.Get())
            {
                DiskInfo disk = new DiskInfo(item);
                disks.Add(disk);
            }

            // Process physical disk health
            ProcessPhysicalDiskData(disks);

            searcher = new ManagementObjectSearcher(@"select * from Win32_Volume");
            foreach (ManagementObject item in searcher.Get())
            {
                string deviceId = (string)item.Properties["DeviceID"].Value;
                if (string.IsNullOrEmpty(deviceId))
                {
                    App.Current.AddLogEntry(new LogEntry(Properties.Resources.VolumeNullDeviceID, Microsoft.Extensions.Logging.LogLevel.Error));
                    continue;
                }
                try
                {
                    DiskInfo? parent = VolumeInfo.GetFirstDisk(deviceId, disks);
                    if (parent == null)
                    {
                        App.Current.AddLogEntry(new LogEntry(string.Format(Properties.Resources.CannotIdentifyDrive, deviceId), Microsoft.Extensions.Logging.LogLevel.Error));
                        continue;
                    }
                    if (parent.Dynamic==true)
                    {
                        VolumeInfo volume = new VolumeInfo(parent, item);
                        parent.AddVolume(volume);
                    }
                }
                catch (Exception ex)
                {
                    App.Current.AddLogEntry(new LogEntry(ex.Message, Microsoft.Extensions.Logging.LogLevel.Error));
                }
            }

            return disks;
        });
    }

    /// <summary>
    /// Matches MSFT_PhysicalDisk entries in the storage namespace to disks by building
    /// "\\.\PHYSICALDRIVE" plus the DeviceID. For example, DeviceID 0 matches a disk whose DeviceID
    /// is "\\.\PHYSICALDRIVE0". HealthStatus 2 is logged as an error and 1 as a warning, and other
    /// values are not logged. If the query fails, a debug entry is written and the disks keep no
    /// health data.
    /// </summary>
    private static void ProcessPhysicalDiskData(List<DiskInfo> disks)
    {
        try
        {
            ManagementObjectSearcher physicalDiskSearcher = new ManagementObjectSearcher(@"SELECT * FROM MSFT_PhysicalDisk")
            { Scope = new ManagementScope(@"\\.\root\microsoft\windows\storage") };

            var physicalDisks = physicalDiskSearcher.Get().Cast<ManagementObject>().ToList();
            foreach (DiskInfo disk in disks)
            {
                ManagementObject? physicalDisk = physicalDisks.FirstOrDefault(d =>
#pragma warning disable CS8602 // Dereference of a possibly null reference.
#pragma warning disable CA1507 // Use nameof to express symbol names
                    "\\\\.\\PHYSICALDRIVE" + d.Properties["DeviceID"].Value?.ToString() == disk.DeviceID);
#pragma warning restore CA1507 // Use nameof to express symbol names
#pragma warning restore CS8602 // Dereference of a possibly null reference.
                if (physicalDisk != null)
                {
                    disk.PhysicalDisk = new PhysicalDiskInfo(physicalDisk);
                    switch (disk.PhysicalDisk?.HealthStatus)
                    {
                        case 2:
                            App.Current.AddLogEntry(new LogEntry(Properties.Resources.DiskUnhealthy, Microsoft.Extensions.Logging.LogLevel.Error) { Tag = disk.Name });
                            break;
                        case 1:
                            App.Current.AddLogEntry(new LogEntry(Properties.Resources.DiskHealthWarning, Microsoft.Extensions.Logging.LogLevel.Warning) { Tag = disk.Name });
                            break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            App.Current.AddLogEntry(new LogEntry(ex.Message, Microsoft.Extensions.Logging.LogLevel.Debug));
        }
    }

    /// <summary>
    /// Creates one loader per network location but does not start it. The caller starts them and
    /// records them in _TreeLoaders.
    /// </summary>
    private void LoadNetworkLocations(List<BackgroundWorkerBase> treeLoaders, IReadOnlyList<NetLocationSetting> networkLocations)
    {
        foreach (NetLocationSetting netLocationSetting in networkLocations)
        {
            var loader = new BackgroundRequestProcessor<LoadNetLocationRequest>(new LoadNetLocationRequest(netLocationSetting));
            loader.DoWork += new DoWorkEventHandler(DriveLoadingDoWork);
            loader.ProgressChanged += new ProgressChangedEventHandler(DriveLoadingProgressChanged);
            loader.RunWorkerCompleted += new RunWorkerCompletedEventHandler(DriveLoadingRunWorkerCompleted);

            treeLoaders.Add(loader);
        }
    }

    private void LoadDiskPartitions(DiskInfo disk, FolderTreeViewItem diskViewItem)
    {
        // Partitions are listed under their disk sorted by display name, and they get no loader.
        foreach (var partition in disk.PartitionList.OrderBy(p => p.GetDisplayName()))
        {
            TreeNodePartitionInfo partitionInfo = new TreeNodePartitionInfo(partition);
            FolderTreeViewItem partitionViewItem = new FolderTreeViewItem(this, partitionInfo);
            diskViewItem.Items.Add(partitionViewItem);
        }
    }

    /// <summary>
    /// Creates a root node and a loader for each logical drive and each lettered volume. The
    /// loaders are collected for the caller to start. The nodes are added in order of header text,
    /// so drives and volumes are sorted together.
    /// </summary>
    private void LoadLogicalDrives(List<BackgroundWorkerBase> treeLoaders)
    {
        var items = new List<FolderTreeViewItem>();
        foreach (var drive in _Disks.SelectMany(d => d.PartitionList.SelectMany(p => p.LogicalDrives)))
        {
            TreeNodeLogicalDriveInfo driveInfo = new TreeNodeLogicalDriveInfo(drive);
            FolderTreeViewItem driveViewItem = new FolderTreeViewItem(this, driveInfo);
            items.Add(driveViewItem);
            var loader = new BackgroundRequestProcessor<LoadDriveRequest>(new LoadDriveRequest(driveViewItem));
            loader.DoWork += new DoWorkEventHandler(DriveLoadingDoWork);
            loader.ProgressChanged += new ProgressChangedEventHandler(DriveLoadingProgressChanged);
            loader.RunWorkerCompleted += new RunWorkerCompletedEventHandler(DriveLoadingRunWorkerCompleted);

            treeLoaders.Add(loader);
        }

        foreach (var volume in _Disks.SelectMany(d => d.VolumeList.Where(v => !string.IsNullOrEmpty(v.DriveLetter))))
        {
            TreeNodeVolumeInfo volumeInfo = new TreeNodeVolumeInfo(volume);
            FolderTreeViewItem volumeViewItem = new FolderTreeViewItem(this, volumeInfo);
            items.Add(volumeViewItem);
            var loader = new BackgroundRequestProcessor<LoadVolumeRequest>(new LoadVolumeRequest(volumeViewItem));
            loader.DoWork += new DoWorkEventHandler(DriveLoadingDoWork);
            loader.ProgressChanged += new ProgressChangedEventHandler(DriveLoadingProgressChanged);
            loader.RunWorkerCompleted += new RunWorkerCompletedEventHandler(DriveLoadingRunWorkerCompleted);

            treeLoaders.Add(loader);
        }

        foreach (FolderTreeViewItem item in items.OrderBy(i => i.GetHeaderText()))
        {
            Items.Add(item);
        }
    }

    private void LoadPhysicalDisks()
    {
        // Shown are disks that are not dynamic, and dynamic disks with at least one volume without
        // a letter, sorted by full name. Lettered volumes already appear as roots, so a dynamic
        // disk lists only its letterless volumes, while other disks list their partitions.
        foreach (TreeNodeDiskInfo diskInfo in _Disks.Where(d => d.Dynamic != true || 
            d.VolumeList.Any(v => string.IsNullOrEmpty(v.DriveLetter))).Select(d => new TreeNodeDiskInfo(d)).OrderBy(di => di.GetFullName()))
        {
            FolderTreeViewItem diskItem = new FolderTreeViewItem(this, diskInfo);
            Items.Add(diskItem);
            if (diskInfo.Disk.Dynamic == true)
            {
                var volumes = diskInfo.Disk.VolumeList.Where(v => string.IsNullOrEmpty(v.DriveLetter)).ToList();
                if (volumes.Count > 0) LoadVolumesOnDisk(volumes, diskItem);
            }
            else
            {
                LoadDiskPartitions(diskInfo.Disk, diskItem);
            }
        }
    }

    private void LoadVolumesOnDisk(IReadOnlyList<VolumeInfo> volumes, FolderTreeViewItem diskViewItem)
    {
        foreach (var volume in volumes.OrderBy(p => p.GetDisplayName()))
        {
            TreeNodeVolumeInfo volumeInfo = new TreeNodeVolumeInfo(volume);
            FolderTreeViewItem volumeViewItem = new FolderTreeViewItem(this, volumeInfo);
            // Volumes whose file system is not NTFS are drawn light gray.
            if (volume.FileSystem != "NTFS") volumeViewItem.Foreground = Brushes.LightGray;
            diskViewItem.Items.Add(volumeViewItem);
        }
    }

    /// <summary>
    /// Searches depth first for the node showing the new folder's parent, comparing full names
    /// without regard to case. The new node is added to the first match and the search stops. A
    /// node without a directory ends that branch with false, without looking at its children.
    /// </summary>
    private bool OnAddedNewFolder(FolderTreeViewItem treeNodeItem, TreeNodeInfo parentInfo, TreeNodeDirectoryInfo newTreeNodeInfo)
    {
        IDirectory? treeNodeDirectory = treeNodeItem.TreeNodeInfo.GetDirectory();
        if (treeNodeDirectory == null) return false;

        IDirectory directory = parentInfo.GetDirectory();
        if (string.Compare(treeNodeDirectory.FullName, directory.FullName, true) == 0)
        {
            FolderTreeViewItem newTreeItem = new FolderTreeViewItem(this, newTreeNodeInfo);
            treeNodeItem.Items.Add(newTreeItem);
            return true;
        }

        foreach (FolderTreeViewItem childItem in treeNodeItem.Items.Cast<FolderTreeViewItem>())
        {
            if (OnAddedNewFolder(childItem, parentInfo, newTreeNodeInfo))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Finds the tree node for a mouse event source. This is the source itself, or the grandparent
    /// of a framework element inside the node's header.
    /// </summary>
    internal static bool TryGetFolderTreeViewItem(object source, [MaybeNullWhen(false)] out FolderTreeViewItem folderTreeViewItem)
    {
        // Deduce the treeview item regardless if the item is expanded or not.
        if (source is FolderTreeViewItem sourceTreeViewItem)
        {
            folderTreeViewItem = sourceTreeViewItem;
            return true;
        }
        if (source is FrameworkElement sourceElement &&
            sourceElement.Parent is FrameworkElement sourceElementParent &&
            sourceElementParent.Parent is FolderTreeViewItem sourceElementParentParent)
        {
            // Source could be Path/UIElement
            folderTreeViewItem = sourceElementParentParent;
            return true;
        }
        folderTreeViewItem = null;
        return false;
    }

    /// <summary>
    /// Marks the node red and shows the error as its tooltip. The error is logged at Error level
    /// when the node is visible, and only at Debug level when it is collapsed, such as a hidden
    /// system folder.
    /// </summary>
    private static void ProcessAddSubdirectoryError(AddSubdirectoryError error)
    {
        FolderTreeViewItem? treeViewItem = error.Parent as FolderTreeViewItem;
        if (treeViewItem != null)
        {
            treeViewItem.Foreground = Brushes.Red;
            ToolTip? tooltip = treeViewItem.ToolTip as ToolTip;
            if (tooltip == null)
            {
                tooltip = new ToolTip()
                {
                    IsEnabled = true
                };
                treeViewItem.ToolTip = tooltip;
            }
            tooltip.Content = error.Error.Message;
            if (treeViewItem.Visibility == Visibility.Visible)
            {
                App.Current.AddLogEntry(new LogEntry(Properties.Resources.UnableToLoadSubdirectories + " " + error.Error.Message, Microsoft.Extensions.Logging.LogLevel.Error)
                { Tag = error.LocationName });
            }
            else
            {
                App.Current.AddLogEntry(new LogEntry(Properties.Resources.UnableToLoadSubdirectories + " " + error.Error.Message, Microsoft.Extensions.Logging.LogLevel.Debug)
                { Tag = error.LocationName });
            }
        }
    }

    private static ulong ProcessCalcFolderSizeRequest(DoWorkEventArgs e, BackgroundWorker worker, IDirectory directory)
    {
        ulong length = directory.GetFiles().Sum(f => f.Length);

        // Populate subdirectories
        IReadOnlyList<IDirectory> subdirectories;
        try
        {
            subdirectories = directory.GetDirectories();
        }
        catch (Exception ex)
        {
            App.Current.AddLogEntry(new LogEntry(ex.Message, Microsoft.Extensions.Logging.LogLevel.Debug) { Tag = directory.FullName });
            e.Cancel = true;
            return 0;
        }
        if (subdirectories == null || subdirectories.Count == 0) return length;
        foreach (var item in subdirectories)
        {
            if (worker.CancellationPending)
            {
                e.Cancel = true;
                return 0;
            }
            length += ProcessCalcFolderSizeRequest(e, worker, item);
        }
        return length;
    }


    private static void ProcessLoadSubdirectoryRequest(DoWorkEventArgs e, BackgroundWorker worker, LoadSubdirectoriesRequest loadSubdirectoriesRequest)
    {
        // The result is set first, so the completion handler can log the node even when listing
        // fails or is cancelled.
        e.Result = loadSubdirectoriesRequest.TreeNodeInfo;

        IReadOnlyList<IDirectory> subdirectories;
        try
        {
            subdirectories = loadSubdirectoriesRequest.Directory.GetDirectories();
        }
        catch (Exception ex)
        {
            worker.ReportProgress(0, new AddSubdirectoryError(loadSubdirectoriesRequest.DirectoryItem, ex));
            return;
        }

        if (subdirectories == null || subdirectories.Count == 0) return;

        // Populate subdirectories
        int percentProgress = 0;
        foreach (var item in subdirectories)
        {
            if (worker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }
            // The same integer percentage as in DriveLoadingDoWork. For example, 4 subfolders
            // report 25, 50, 75 and 100.
            worker.ReportProgress(++percentProgress * 100 / subdirectories.Count, new AddSubdirectoryRequest(loadSubdirectoriesRequest.DirectoryItem, item));
        }
    }

    /// <summary>
    /// Moves the gray right-click highlight to the given node, or clears it when null. The previous
    /// node gets its saved background back, unless it is the new node or the selected one. The
    /// selected node is never painted gray, because its selection color already marks it.
    /// </summary>
    private void SetLastRightClickedItem(FolderTreeViewItem? treeViewItem)
    {
        if (_LastRightClickedItem != null && _LastRightClickedItem != treeViewItem && _LastRightClickedItem != SelectedItem)
        {
            if (_LastRightClickedItemBackground != null)
            {
                _LastRightClickedItem.Background = _LastRightClickedItemBackground;
            }
        }
        _LastRightClickedItem = treeViewItem;
        if (_LastRightClickedItem != null)
        {
            if (_LastRightClickedItem != SelectedItem)
            {
                _LastRightClickedItemBackground = _LastRightClickedItem.Background;
                _LastRightClickedItem.Background = Brushes.LightGray;
            }
            else
            {
                // Item is highlighted with a color already, so don't do anything
                _LastRightClickedItem = null;
                _LastRightClickedItemBackground = null;
            }
        }
        else
        {
            _LastRightClickedItem = null;
            _LastRightClickedItemBackground = null;
        }

    }

    /// <summary>
    /// Recursively shows or collapses system folders below the given nodes. Folders without the
    /// system attribute keep their visibility, but their children are still visited. A node without
    /// a directory ends recursion on that branch.
    /// </summary>
    private void ShowSystemFiles(IEnumerable<FolderTreeViewItem> items, bool show)
    {
        foreach (FolderTreeViewItem item in items)
        {
            var dir = item.TreeNodeInfo.GetDirectory();
            if (dir != null)
            {
                if ((dir.Attributes & FileAttributes.System) == FileAttributes.System)
                {
                    if (!show) item.Visibility = Visibility.Collapsed;
                    else item.Visibility = Visibility.Visible;
                }
                // Find the child elements too
                ShowSystemFiles(item.Items.Cast<FolderTreeViewItem>(), show);
            }
        }
    }
}
