/*
 * A partition on a device: its offset, validity, logical drives, optional disk info and optional
 * root directory, cluster size, display text and property listing. It opens an IPartitionStream
 * over a DeviceStream, loads files, scans for deleted files up to the next partition, copies a
 * deleted file between streams, clears scan results and updates itself from another partition.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using WinFileSearch.Models;

namespace WinFileSearch.Interfaces;

internal interface IPartition : IDevice
{
    public IDirectory? RootDirectory { get; set; }
    public DiskInfo? DiskInfo { get; }
    public bool IsValid { get; }
    public IReadOnlyList<LogicalDriveInfo> LogicalDrives { get; }
    public ulong PartitionOffset { get; }

    public void ClearScanResults();
    public void CopyFile(IDeletedFile deletedFile, IPartitionStream srcStream, Stream targetStream);
    public uint GetClusterSize();
    public string GetDescription();
    public string GetDisplayName();
    /// <summary>
    /// May return null instead of a stream.
    /// </summary>
    public IPartitionStream? GetPartitionStream(DeviceStream deviceStream);
    /// <summary>
    /// The caller passes a set of property names to leave out of the result.
    /// </summary>
    public Dictionary<string, string?> GetProperties(IReadOnlySet<string> excludedProperties);
    public void LoadFiles(PartitionScanner scanner, DoWorkEventArgs e, IPartitionStream partitionStream);
    public IPartition? Scan4DeletedFilesUntilNextPartition(DiskScanner scanner, DoWorkEventArgs e, DeviceStream deviceStream, StreamWriter? traceFileWriter);
    public void UpdateWith(IPartition partition);
}
