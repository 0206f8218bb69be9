/*
 * Bundles a deleted file and its file record index with the directory tree item, location and
 * location name taken from the properties request that produced it.
 */
using WinFileSearch.Interfaces;
using WinFileSearch.NTFS;
using WinFileSearch.ViewModels;

namespace WinFileSearch.Requests
{
    class AddDeletedFileRequest
    {
        public IFolderTreeItem DirectoryItem { get; init; }

        public IFile DeletedFile { get; init; }

        public int FileRecordIndex { get; init; }

        public string Location { get; init; }

        public string LocationName { get; init; }

        /// <summary>
        /// Location and LocationName are read once here, so a request that computes them on each
        /// read, such as a directory-files request, is captured at this moment.
        /// </summary>
        public AddDeletedFileRequest(LoadPropertiesRequest request, IFile deletedFile, int fileRecordIndex)
        {
            DirectoryItem = request.Item;
            DeletedFile = deletedFile;
            FileRecordIndex = fileRecordIndex;
            Location = request.Location;
            LocationName = request.LocationName;
        }
    }
}
