/*
 * Exception for boot sector failures. It carries either a list of error messages under a shared
 * resource message, or a single message with an empty list.
 */
using System;
using System.Collections.Generic;
using WinFileSearch.Properties;

namespace WinFileSearch.NTFS
{
    internal class BootSectorException : Exception
    {
        public IReadOnlyList<string> Errors { get; private set; }

        public BootSectorException(IReadOnlyList<string> errors) : base(Resources.InvalidBootSector)
        {
            Errors = errors;
        }

        public BootSectorException(string error) : base(error)
        {
            Errors = new List<string>();
        }
    }
}
