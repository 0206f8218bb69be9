/*
 * Pairs a parent tree item with a directory to add beneath it, both fixed at construction.
 */
using WinFileSearch.Interfaces;

namespace WinFileSearch.Requests
{
    class AddDirectoryRequest
    {
        public IFolderTreeItem Parent { get; init; }
        public IDirectory Directory { get; init; }

        public AddDirectoryRequest(IFolderTreeItem parent, IDirectory directory)
        {
            Parent = parent;
            Directory = directory;
        }
    }
}
