/*
 * Wraps a search-result exception; DirectoryFullName is filled from the exception's own message,
 * since no directory is passed.
 */
using System;

namespace WinFileSearch.Errors;

internal class AddSearchResultError
{
    public string DirectoryFullName { get; init; }
    public Exception Error { get; init; }

    public AddSearchResultError(Exception error)
    {
        DirectoryFullName = error.Message;
        Error = error;
    }
}
