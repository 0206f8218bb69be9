/*
 * Holds an exception raised while adding files, together with the full name of the directory being
 * read.
 */
using System;

namespace WinFileSearch.Errors;

internal class AddFileError
{
    public string DirectoryFullName { get; init; }
    public Exception Error { get; init; }

    public AddFileError(string directoryFullName, Exception error)
    {
        DirectoryFullName = directoryFullName;
        Error = error;
    }
}
