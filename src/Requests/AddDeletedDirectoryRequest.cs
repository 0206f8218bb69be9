/*
 * Bundles a deleted directory and a flag for whether it is in use with the tree item, location and
 * location name read from the properties request that produced it.
 */
using WinFileSearch.Interfaces;
using WinFileSearch.NTFS;
using WinFileSearch.ViewModels;

namespace WinFileSearch.Requests
{
    class AddDeletedDirectoryRequest
    {
        public IFolderTreeItem RootViewItem { get; init; }
        public IDirectory Directory { get; init; }
        public string Location { get; init; }
        public string LocationName { get; init; }
        public bool IsDirectoryInUse { get; init; }

        public AddDeletedDirectoryRequest(LoadPropertiesRequest request, IDirectory directory, bool isDirectoryInUse)
        {
            RootViewItem = request.Item;
            Directory = directory;
            Location = request.Location;
            LocationName = request.LocationName;
            IsDirectoryInUse = isDirectoryInUse;
        }
    }
}
