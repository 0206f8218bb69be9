/*
 * Exception raised for an invalid directory index, using a resource message.
 */
using System;
using WinFileSearch.Properties;

namespace WinFileSearch.NTFS;
internal class InvalidDirectoryIndexException : Exception
{
    public InvalidDirectoryIndexException() : base(Resources.InvalidDirectoryIndex) { }
}
