/*
 * A FAT directory entry with long and short names, an attribute byte, a first cluster, a size and
 * dates, and tests for directory, volume label, file and valid dates.
 */
using System;

namespace WinFileSearch.FAT;

internal interface IDirectoryEntry : IClusterOwner
{
    public string Name { get; }
    public byte Attribute { get; }
    public uint FirstCluster { get; }
    public ulong FileSize { get; }
    public string LongName { get; }
    public string ShortName { get; }

    public DateTime GetCreateDateTime();
    public DateTime GetLastModifiedDateTime();

    public bool HasValidDates();
    public bool IsDirectory();
    public bool IsVolumeLabel();
    public bool IsFile();
}
