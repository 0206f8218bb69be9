/*
 * Captures a logical-drive tree item together with its drive node info and drive. The item's node
 * must be a logical-drive node, because any other type yields null and the read of LogicalDrive
 * then throws.
 */
using WinFileSearch.Interfaces;
using WinFileSearch.Models;
using WinFileSearch.ViewModels;

namespace WinFileSearch.Requests
{
    class LoadDriveRequest
    {
        public IFolderTreeItem DriveItem { get; init; }
        public LogicalDriveInfo Drive { get; init; }
        public TreeNodeLogicalDriveInfo TreeNodeInfo { get; init; }

        public LoadDriveRequest(IFolderTreeItem driveItem) 
        { 
            TreeNodeLogicalDriveInfo treeNodeDriveInfo =  (driveItem.TreeNodeInfo as TreeNodeLogicalDriveInfo)!;
            DriveItem = driveItem;
            TreeNodeInfo = treeNodeDriveInfo;
            Drive = treeNodeDriveInfo.LogicalDrive;
        }
    }
}
