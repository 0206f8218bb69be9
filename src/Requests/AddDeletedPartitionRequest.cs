/*
 * Carries a deleted partition found during a disk scan, together with the disk's tree item,
 * location and location name copied from the scan request when it is built.
 */
using WinFileSearch.Interfaces;
using WinFileSearch.NTFS;
using WinFileSearch.ViewModels;

namespace WinFileSearch.Requests
{
    class AddDeletedPartitionRequest
    {
        public IFolderTreeItem DiskItem { get; init; }
        public IPartition DeletedPartition { get; init; }
        public string Location { get; init; }
        public string LocationName { get; init; }

        public AddDeletedPartitionRequest(ScanDevice4DeletedFilesRequest request, IPartition deletedPartition)
        {
            DiskItem = request.Item;
            DeletedPartition = deletedPartition;
            Location = request.Location;
            LocationName = request.LocationName;

        }
    }
}
