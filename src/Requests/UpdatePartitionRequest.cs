/*
 * Carries a partition to update under a disk tree item, with the location and location name copied
 * from the deleted-files scan request at construction.
 */
using WinFileSearch.Interfaces;

namespace WinFileSearch.Requests
{
    class UpdatePartitionRequest
    {
        public IFolderTreeItem DiskItem { get; init; }
        public IPartition Partition { get; init; }
        public string Location { get; init; }
        public string LocationName { get; init; }

        public UpdatePartitionRequest(ScanDevice4DeletedFilesRequest request, IPartition partition)
        {
            DiskItem = request.Item;
            Partition = partition;
            Location = request.Location;
            LocationName = request.LocationName;
        }
    }
}
