/*
 * Wraps a WmiPartitionInfo as a FatPartitionInfoBase. The constructor reads the FAT boot sector
 * through the partition and passes it, with the partition's disk info, to the base class before
 * storing the partition. Every override then forwards to the wrapped partition. PartitionOffset
 * and StartingOffset both report the partition's starting offset, or 0 when it is unknown.
 */
using System.Collections.Generic;
using WinFileSearch.Models;

namespace WinFileSearch.FAT
{
    class FatPartitionInfo : FatPartitionInfoBase
    {
        public WmiPartitionInfo Partition { get; private set; }

        public override ulong PartitionOffset => Partition.StartingOffset ?? 0;

        public override ulong? Size => Partition.Size;

        public override ulong StartingOffset => Partition.StartingOffset ?? 0;

        public override string GetDisplayName()
        {
            return Partition.GetDisplayName();
        }

        public override Dictionary<string, string> GetProperties(IReadOnlySet<string> excludedProperties)
        {
            return Partition.Partition.GetProperties(excludedProperties);
        }

        public override IReadOnlyList<LogicalDriveInfo> LogicalDrives { get => Partition.LogicalDrives; }

        public FatPartitionInfo(WmiPartitionInfo partition) : base(partition.DiskInfo, partition.ReadFatBootSector())
        {
            Partition = partition;
        }        
    }
}
