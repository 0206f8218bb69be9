using System;

namespace WinFileSearch.Interfaces;

/// <summary>
/// Tells that a directory was added to a directory's contents.
/// </summary>
internal class AddDirectoryEventArgs : EventArgs
{
    public IDirectory Directory { get; }

    public AddDirectoryEventArgs(IDirectory directory)
    {
        Directory = directory;
    }
}
