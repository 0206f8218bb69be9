/*
 * Records an exception raised while adding a device under the given folder tree item, keeping both
 * together for reporting.
 */
using System;
using WinFileSearch.Components;

namespace WinFileSearch.Errors;

internal class AddDeviceError
{
    public FolderTreeViewItem Parent { get; init; }
    public Exception Error { get; init; }

    public AddDeviceError(FolderTreeViewItem parent, Exception error)
    {
        Parent = parent;
        Error = error;
    }
}
