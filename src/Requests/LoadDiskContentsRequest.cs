/*
 * Loads the contents of a whole disk. It sends a "ScanDisk" startup request with the disk's drive
 * path and opens a device stream on the disk. On completion it marks the disk node loaded, marks
 * any deleted-partition children and their deleted-directory children as loaded, and logs an
 * entry. On cancellation it logs either the given message or a default text, tagged with the
 * location.
 */
using WinFileSearch.Interfaces;
using WinFileSearch.Models;
using WinFileSearch.NTFS;
using WinFileSearch.ViewModels;
using Res = WinFileSearch.Properties.Resources;

namespace WinFileSearch.Requests
{
    class LoadDiskContentsRequest : LoadDeviceContentsRequest
    {
        public const string _ActionName = "ScanDisk";

        public DiskInfo Disk { get; init; }

        public override string Location { get; protected set; }

        public LoadDiskContentsRequest(IFolderTreeItem deviceItem, DiskInfo disk) : base(deviceItem) 
        { 
            Disk = disk;
            // The base constructor already stored the tree item's location name through this
            // override, and the disk path replaces it only when that name is null.
            Location = Item.LocationName ?? Disk.DiskDrive.Path.Path;
        }

        public override string GetStartupRequest()
        {
            return new StartupRequest(_ActionName, Disk.DiskDrive.Path.Path).ToString();
        }

        public override DeviceStream GetDeviceStream() 
        {
            return new DeviceStream(this.Disk);
        }

        public override void OnCompletedLoadingData()
        {
            // Subdirectories count as loaded only when the node yields a directory, but data
            // loading is marked complete in every case.
            TreeNodeInfo.SubdirectoriesLoaded = TreeNodeInfo.GetDirectory() != null;
            TreeNodeInfo.DataLoadingCompleted = true;

            // Only deleted partitions directly under the disk, and deleted directories directly
            // under those, are marked, and all other children keep their flags.
            foreach (IFolderTreeItem partitionItem in Item.Items)
            {
                if (partitionItem.TreeNodeInfo is TreeNodeDeletedPartitionInfo treeNodeDeletedPartitionInfo)
                {
                    treeNodeDeletedPartitionInfo.SubdirectoriesLoaded = true;
                    treeNodeDeletedPartitionInfo.DataLoadingCompleted = true;

                    foreach (IFolderTreeItem item in partitionItem.Items)
                    {
                        if (item.TreeNodeInfo is TreeNodeDeletedDirectoryInfo treeNodeDeletedDirectoryInfo2)
                        {
                            treeNodeDeletedDirectoryInfo2.SubdirectoriesLoaded = true;
                        }
                    }
                }
            }

            App.Current.AddLogEntry(new LogEntry(Res.CompletedLoadingDiskContents, Microsoft.Extensions.Logging.LogLevel.Information) { Tag = Location });
        }

        public override void OnCancelledLoadingData(string? message = null)
        {
            // A supplied message replaces the default text instead of adding to it.
            if (message != null)
            {
                App.Current.AddLogEntry(new LogEntry(message, Microsoft.Extensions.Logging.LogLevel.Error) { Tag = Location });
                return;
            }

            App.Current.AddLogEntry(new LogEntry(Res.LoadingDiskContentsCancelled, Microsoft.Extensions.Logging.LogLevel.Error) { Tag = Location });
        }
    }
}
