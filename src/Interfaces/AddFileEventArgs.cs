using System;

namespace WinFileSearch.Interfaces;

/// <summary>
/// Tells that a file was added to a directory's contents.
/// </summary>
internal class AddFileEventArgs : EventArgs
{
    public IFile File { get; }

    public AddFileEventArgs(IFile file)
    {
        File = file;
    }
}
