/*
 * Loads a volume's contents. The location shown is the drive letter with a trailing backslash when
 * there is one, otherwise the device ID, while the "ScanVolume" startup request always carries the
 * device ID. On completion it marks the volume node, its deleted partitions and their deleted
 * directories as loaded and logs, and on cancellation it logs the given message or a default text.
 */
using WinFileSearch.Interfaces;
using WinFileSearch.Models;
using WinFileSearch.NTFS;
using WinFileSearch.ViewModels;
using Res = WinFileSearch.Properties.Resources;

namespace WinFileSearch.Requests
{
    class LoadVolumeContentsRequest : LoadDeviceContentsRequest
    {
        public const string _ActionName = "ScanVolume";

        public VolumeInfo Volume { get; init; }

        /// <summary>
        /// For example, a drive letter of C: gives C:\, and with no drive letter the device ID is
        /// used, or an empty string if that is null too.
        /// </summary>
        public override string Location
        {
            get
            {
                if (!string.IsNullOrEmpty(Volume.DriveLetter))
                {
                    return Volume.DriveLetter + "\\";
                }
                return Volume.DeviceID ?? string.Empty;
            }
        }

        public LoadVolumeContentsRequest(IFolderTreeItem directoryItem, VolumeInfo volume) : base(directoryItem)
        {
            Volume = volume;
        }

        public override string GetStartupRequest()
        {
            // Uses the device ID even when a drive letter exists, so the encoded request does not
            // depend on the drive letter.
            return new StartupRequest(_ActionName, Volume.DeviceID ?? string.Empty).ToString();
        }

        public override DeviceStream GetDeviceStream()
        {
            return new DeviceStream(Volume);
        }

        public override void OnCompletedLoadingData()
        {
            // Subdirectories count as loaded only when the node yields a directory.
            TreeNodeInfo.SubdirectoriesLoaded = TreeNodeInfo.GetDirectory() != null;
            TreeNodeInfo.DataLoadingCompleted = true;

            // Only deleted partitions directly under the volume, and deleted directories directly
            // under those, are marked.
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

            App.Current.AddLogEntry(new LogEntry(Res.CompletedLoadingVolumeContents, Microsoft.Extensions.Logging.LogLevel.Information) { Tag = Location });
        }

        public override void OnCancelledLoadingData(string? message = null)
        {
            // A supplied message replaces the default cancellation text.
            if (message != null)
            {
                App.Current.AddLogEntry(new LogEntry(message, Microsoft.Extensions.Logging.LogLevel.Error) { Tag = Location });
                return;
            }

            App.Current.AddLogEntry(new LogEntry(Res.LoadingVolumeContentsCancelled, Microsoft.Extensions.Logging.LogLevel.Error) { Tag = Location });
        }
    }
}
