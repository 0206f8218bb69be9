/*
 * Shared contract for FAT objects that own clusters: an in-use flag, a settable validity flag and
 * a last-access time.
 */
using System;

namespace WinFileSearch.FAT;

internal interface IClusterOwner
{
    public bool IsUsed { get; }
    public bool IsValid { get; set; }

    public DateTime GetLastAccessDateTime();
}
