/*
 * Scans a disk for deleted files. It sends a "ScanDisk" startup request with the disk's drive
 * path, opens a stream on the disk, and sets the disk node's Scanning flag for the length of the
 * scan. ScanCompleted is set only when the scan finishes, and start, completion and cancellation
 * each log an entry tagged with the location.
 */
using WinFileSearch.Interfaces;
using WinFileSearch.Models;
using WinFileSearch.ViewModels;
using Res = WinFileSearch.Properties.Resources;

namespace WinFileSearch.Requests
{
    class ScanDevice4DeletedFilesRequest : LoadDeviceContentsRequest
    {
        public new TreeNodeDiskInfo TreeNodeInfo { get { return (base.TreeNodeInfo as TreeNodeDiskInfo)!; } }

        public DiskInfo DiskInfo { get; private set; }

        public ScanDevice4DeletedFilesRequest(IFolderTreeItem item) : base(item) 
        {
            // Reads the disk through the derived TreeNodeInfo, which requires the item's node to
            // be a disk node.
            DiskInfo = TreeNodeInfo.Disk;
        }

        public override string GetStartupRequest()
        {
            // Uses the same action name and path as a plain disk load, so the startup request
            // alone cannot tell the two apart.
            return new StartupRequest("ScanDisk", DiskInfo.DiskDrive.Path.Path).ToString();
        }

        public override DeviceStream GetDeviceStream()
        {
            return new DeviceStream(TreeNodeInfo.Disk);
        }

        public override bool OnStartLoadingData()
        {
            TreeNodeInfo.Scanning = true;
            App.Current.AddLogEntry(new LogEntry(Res.ScanningForDeletedFiles, Microsoft.Extensions.Logging.LogLevel.Information) { Tag = Location });
            return true;
        }

        public override void OnCompletedLoadingData()
        {
            TreeNodeInfo.Scanning = false;
            TreeNodeInfo.ScanCompleted = true;

            App.Current.AddLogEntry(new LogEntry(Res.CompletedScanningDisk4DeletedFiles, Microsoft.Extensions.Logging.LogLevel.Information) { Tag = Location });
        }

        /// <summary>
        /// Unlike the other device requests, a supplied message is logged in addition to the
        /// default cancellation text rather than instead of it, and Scanning is cleared either way.
        /// </summary>
        public override void OnCancelledLoadingData(string? message)
        {
            TreeNodeInfo.Scanning = false;
            
            if (message != null)
            {
                App.Current.AddLogEntry(new LogEntry(message, Microsoft.Extensions.Logging.LogLevel.Error) { Tag = Location });
            }

            App.Current.AddLogEntry(new LogEntry(Res.CancelledScanningDisk4DeletedFiles, Microsoft.Extensions.Logging.LogLevel.Error) { Tag = Location });
        }
    }
}
