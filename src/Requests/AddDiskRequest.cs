/*
 * Pairs a parent tree item with disk information to add beneath it, both fixed at construction.
 */
using WinFileSearch.Interfaces;
using WinFileSearch.Models;

namespace WinFileSearch.Requests
{
    class AddDiskRequest
    {
        public IFolderTreeItem Parent { get; init; }
        public DiskInfo Disk { get; init; }

        public AddDiskRequest(IFolderTreeItem parent, DiskInfo disk) 
        {
            Parent = parent;
            Disk = disk;
        }
    }
}
