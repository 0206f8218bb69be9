/*
 * Identifies a partition whose loading finished during a disk scan, with the disk tree item,
 * location and location name copied from that scan request at construction.
 */
using WinFileSearch.Interfaces;

namespace WinFileSearch.Requests
{
    class SetPartitionLoadingCompletedRequest
    {
        public IFolderTreeItem DiskItem { get; init; }
        public IPartition LoadingCompletedPartition { get; init; }
        public string Location { get; init; }
        public string LocationName { get; init; }

        public SetPartitionLoadingCompletedRequest(ScanDevice4DeletedFilesRequest request, IPartition partition)
        {
            DiskItem = request.Item;
            LoadingCompletedPartition = partition;
            Location = request.Location;
            LocationName = request.LocationName;
        }
    }
}
