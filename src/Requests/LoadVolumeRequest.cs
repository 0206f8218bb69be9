/*
 * Captures a volume tree item with its volume node info and volume. The item's node must be a
 * volume node, because any other type leaves null and reading Volume then throws.
 */
using WinFileSearch.Interfaces;
using WinFileSearch.Models;
using WinFileSearch.ViewModels;

namespace WinFileSearch.Requests
{
    class LoadVolumeRequest
    {
        public IFolderTreeItem DriveItem { get; init; }
        public VolumeInfo Volume { get; init; }
        public TreeNodeVolumeInfo TreeNodeInfo { get; init; }

        public LoadVolumeRequest(IFolderTreeItem driveItem)
        {
            TreeNodeVolumeInfo treeNodeDriveInfo = (driveItem.TreeNodeInfo as TreeNodeVolumeInfo)!;
            DriveItem = driveItem;
            TreeNodeInfo = treeNodeDriveInfo;
            Volume = treeNodeDriveInfo.Volume;
        }
    }
}
