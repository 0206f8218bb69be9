/*
 * Pairs a parent tree item with an exception, both fixed at construction.
 */
using System;
using WinFileSearch.Interfaces;

namespace WinFileSearch.Requests
{
    class AddDirectoryError
    {
        public IFolderTreeItem Parent { get; init; }
        public Exception Error { get; init; }

        public AddDirectoryError(IFolderTreeItem parent, Exception error)
        {
            Parent = parent;
            Error = error;
        }
    }
}
