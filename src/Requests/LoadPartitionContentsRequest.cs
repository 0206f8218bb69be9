/*
 * Loads one partition's contents. It sends a "ScanPartition" startup request carrying the
 * partition path and byte offset, and opens a device stream on the containing disk rather than on
 * the partition. On completion it marks the partition node and its direct deleted-directory
 * children as loaded and logs, and on cancellation it logs the given message or a default text.
 */
using WinFileSearch.Interfaces;
using WinFileSearch.Models;
using WinFileSearch.NTFS;
using WinFileSearch.ViewModels;
using Res = WinFileSearch.Properties.Resources;

namespace WinFileSearch.Requests
{
    class LoadPartitionContentsRequest : LoadDeviceContentsRequest
    {
        public const string _ActionName = "ScanPartition";

        /// <summary>
        /// A hard cast, so a node of another type throws InvalidCastException here, unlike the
        /// as-cast in the base class.
        /// </summary>
        public new TreeNodePartitionInfo TreeNodeInfo { get { return (TreeNodePartitionInfo)base.TreeNodeInfo; } }

        public IPartition Partition { get; init; }

        /// <summary>
        /// Computed from the partition path on each read, so the value the base constructor stored
        /// is never returned, and a null path becomes an empty string.
        /// </summary>
        public override string Location { get { return Partition.Path ?? string.Empty; } }

        public LoadPartitionContentsRequest(IFolderTreeItem directoryItem, IPartition partition) :base(directoryItem) 
        {
            Partition = partition;
        }

        public override string GetStartupRequest()
        {
            // PartitionOffset is written to the JSON only when it is set, which lets other actions
            // leave it out.
            return new StartupRequest(_ActionName, Location) { PartitionOffset = Partition.PartitionOffset }.ToString();
        }

        public override DeviceStream GetDeviceStream()
        {
            return new DeviceStream(this.Partition.DiskInfo);
        }

        public override void OnCompletedLoadingData()
        {
            // Subdirectories count as loaded only when the node yields a directory, and loading is
            // marked complete regardless.
            TreeNodeInfo.SubdirectoriesLoaded = TreeNodeInfo.GetDirectory() != null;
            TreeNodeInfo.DataLoadingCompleted = true;

            foreach (IFolderTreeItem item in Item.Items)
            {
                if (item.TreeNodeInfo is TreeNodeDeletedDirectoryInfo treeNodeDeletedDirectoryInfo)
                {
                    treeNodeDeletedDirectoryInfo.SubdirectoriesLoaded = true;
                }
            }

            App.Current.AddLogEntry(new LogEntry(Res.CompletedLoadingPartitionContents, Microsoft.Extensions.Logging.LogLevel.Information) { Tag = Location });
        }

        public override void OnCancelledLoadingData(string? message = null)
        {
            // A supplied message replaces the default cancellation text.
            if (message != null)
            {
                App.Current.AddLogEntry(new LogEntry(message, Microsoft.Extensions.Logging.LogLevel.Error) { Tag = Location });
                return;
            }

            App.Current.AddLogEntry(new LogEntry(Res.LoadingPartitionContentsCancelled, Microsoft.Extensions.Logging.LogLevel.Error) { Tag = Location });
        }
    }
}
