/*
 * Pairs a tree item with the device node info whose scan should stop, both passed in separately
 * instead of being read from the item.
 */
using WinFileSearch.Interfaces;
using WinFileSearch.ViewModels;

namespace WinFileSearch.Requests
{
    class StopScanDeviceRequest
    {
        public IFolderTreeItem Item { get; init; }
        public TreeNodeDeviceInfo TreeNodeDeviceInfo { get; init; }

        public StopScanDeviceRequest(IFolderTreeItem item, TreeNodeDeviceInfo treeNodeDeviceInfo)
        {
            Item = item;
            TreeNodeDeviceInfo = treeNodeDeviceInfo;
        }
    }
}
