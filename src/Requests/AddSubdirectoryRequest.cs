/*
 * Pairs a parent tree item with a directory, and computes the location name instead of storing it.
 */
using WinFileSearch.Interfaces;

namespace WinFileSearch.Requests
{
    class AddSubdirectoryRequest
    {
        /// <summary>
        /// Reads the parent's full name on every access, and a parent without tree node info throws
        /// a NullReferenceException here.
        /// </summary>
        public string LocationName { get { return Parent.TreeNodeInfo!.GetFullName(); } }

        public IFolderTreeItem Parent { get; init; }

        public IDirectory Directory { get; init; }

        public AddSubdirectoryRequest(IFolderTreeItem parent, IDirectory directory)
        {
            Parent = parent;
            Directory = directory;
        }
    }
}
