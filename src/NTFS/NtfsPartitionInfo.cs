/*
 * Adapts a WMI partition description to the NTFS partition base type, reading the partition's NTFS
 * boot sector during construction and delegating names, properties and logical drives to the
 * wrapped partition.
 */
using System.Collections.Generic;
using WinFileSearch.Models;

namespace WinFileSearch.NTFS
{
    internal class NtfsPartitionInfo : NtfsPartitionInfoBase
    {
        public WmiPartitionInfo Partition { get; private set; }

        /// <summary>
        /// Both offsets fall back to 0 when WMI reports no starting offset.
        /// </summary>
        public override ulong PartitionOffset => Partition.StartingOffset ?? 0;

        public override ulong? Size => Partition.Size;

        public override ulong StartingOffset => Partition.StartingOffset ?? 0;

        public override IReadOnlyList<LogicalDriveInfo> LogicalDrives => this.Partition.LogicalDrives;

        public NtfsPartitionInfo(WmiPartitionInfo partition) : base(partition.DiskInfo, partition.ReadNtfsPartitionBootSector())
        {
            this.Partition = partition;
        }

        public override string GetDisplayName() =>
            Partition.GetDisplayName();

        public override Dictionary<string, string> GetProperties(IReadOnlySet<string> excludedProperties) =>
            this.Partition.Partition.GetProperties(excludedProperties);

        /// <summary>
        /// Fills the list that LogicalDrives returns.
        /// </summary>
        internal void LoadLogicalDrives() =>
            this.Partition.LoadLogicalDrives();
    }
}
