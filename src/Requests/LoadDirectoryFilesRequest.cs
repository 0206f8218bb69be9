/*
 * Properties request for one directory whose Location and LocationName always return the
 * directory's FullName, replacing the values the base constructor took from the tree item.
 */
using WinFileSearch.Interfaces;
using WinFileSearch.NTFS;
using WinFileSearch.ViewModels;

namespace WinFileSearch.Requests
{
    class LoadDirectoryFilesRequest : LoadPropertiesRequest
    {
        public IDirectory Directory { get; init; }

        public override string Location { get { return Directory.FullName; } }

        public override string LocationName { get { return Directory.FullName; } }

        public LoadDirectoryFilesRequest(IFolderTreeItem directoryItem, IDirectory directory) : base(directoryItem)
        {
            Directory = directory;
        }
    }
}
