/*
 * Keeps the parent tree item and exception from a failed subdirectory add; LocationName is
 * recomputed from the parent's node info on every read.
 */
using System;
using WinFileSearch.Interfaces;

namespace WinFileSearch.Errors;

internal class AddSubdirectoryError
{
    public string LocationName => Parent.TreeNodeInfo.GetFullName();
    public IFolderTreeItem Parent { get; init; }
    public Exception Error { get; init; }

    public AddSubdirectoryError(IFolderTreeItem parent, Exception error)
    {
        Parent = parent;
        Error = error;
    }
}
