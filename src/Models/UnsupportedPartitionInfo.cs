/*
 * Stands in for a partition whose file system cannot be read. It reports itself invalid with a
 * cluster size of zero, and CopyFile, LoadFiles and UpdateWith do nothing. Its size, offsets,
 * drives, display name and properties come from the wrapped WmiPartitionInfo. When scanning for
 * deleted files, it hands the stream straight to the disk scanner's search for deleted partitions.
 */
using System.Collections.Generic;
using System.Security.Principal;
using System.ComponentModel;
using System.IO;
using WinFileSearch.Interfaces;

namespace WinFileSearch.Models
{
    class UnsupportedPartitionInfo : PartitionInfoBase
    {
        public WmiPartitionInfo Partition { get; private set; }

        public override IReadOnlyList<LogicalDriveInfo> LogicalDrives => Partition.LogicalDrives;

        public override bool IsValid => false;

        /// <summary>
        /// A missing WMI starting offset becomes 0, and PartitionOffset and StartingOffset always
        /// report the same value.
        /// </summary>
        public override ulong PartitionOffset => Partition.StartingOffset ?? 0;

        public override ulong StartingOffset => Partition.StartingOffset ?? 0;

        public override ulong? Size => Partition.Size;

        /// <summary>
        /// partition.DiskInfo is read for the base constructor, so a null partition throws before
        /// Partition is assigned.
        /// </summary>
        public UnsupportedPartitionInfo(WmiPartitionInfo partition) : base(partition.DiskInfo)
        {
            Partition = partition;
        }

        public override void CopyFile(IDeletedFile deletedFile, IPartitionStream srcStream, Stream targetStream)
        {
        }

        public override uint GetClusterSize()
        {
            return 0;
        }

        public override string GetDescription()
        {
            return Properties.Resources.UnsupportedFileSystem;
        }

        public override string GetDisplayName()
        {
            return Partition.GetDisplayName();
        }

        public override Dictionary<string, string> GetProperties(IReadOnlySet<string> excludedProperties)
        {
            return ManagementObjectEx.GetProperties(Partition.Partition, excludedProperties);
        }

        public override void LoadFiles(PartitionScanner scanner, DoWorkEventArgs e, IPartitionStream device)
        {
            // Nothing to do
        }

        public override IPartition Scan4DeletedFilesUntilNextPartition(DiskScanner diskScanner, DoWorkEventArgs e, DeviceStream deviceStream, StreamWriter traceFileWriter)
        {
            return diskScanner.Scan4DeletedPartitions(e, deviceStream);
        }

        public override void UpdateWith(IPartition partition)
        {
            // Nothing to do
        }
    }
}
