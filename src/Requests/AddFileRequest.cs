/*
 * Bundles a file with the directory tree item it belongs to and a location name that is supplied
 * by the caller rather than read from the tree item.
 */
using WinFileSearch.Interfaces;
using WinFileSearch.ViewModels;

namespace WinFileSearch.Requests
{
    class AddFileRequest
    {
        public string LocationName {  get; init; }
        public IFolderTreeItem DirectoryItem { get; init; }
        public IFile File { get; init; }

        public AddFileRequest(string locationName, IFolderTreeItem directoryItem, IFile file)
        {
            LocationName = locationName;
            DirectoryItem = directoryItem;
            File = file;
        }
    }
}
