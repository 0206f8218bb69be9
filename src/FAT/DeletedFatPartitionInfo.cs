/*
 * Describes a FAT partition found by scanning, taking its size and offsets from the boot sector
 * and its root entries from the caller. The root entries are null when reading them failed.
 */
using WinFileSearch.Interfaces;
using WinFileSearch.Models;
using WinFileSearch.Requests;

namespace WinFileSearch.FAT
{
    internal class DeletedFatPartitionInfo : FatPartitionInfoBase
    {
        public override IReadOnlyList<LogicalDriveInfo> LogicalDrives => [];

        public override ulong? Size
        {
            get
            {
                // Sector count times bytes per sector; for example, 204800 sectors of 512 bytes
                // give 104857600 bytes.
                return BootSector.BiosParameterBlock!.GetSectorCount() * BootSector.BiosParameterBlock!.BytesPerSector;
            }
        }

        /// <summary>
        /// A boot sector without an offset reads as 0 here and in PartitionOffset.
        /// </summary>
        public override ulong StartingOffset => BootSector.PartitionOffset.GetValueOrDefault();

        public override ulong PartitionOffset => BootSector.PartitionOffset.GetValueOrDefault();

        public DeletedFatPartitionInfo(DiskInfo diskInfo, BootSector bootSector, IReadOnlyList<IDirectoryEntry> rootDirectoryEntry) : base(diskInfo, bootSector)
        {
            RootDirectoryEntries = rootDirectoryEntry;
        }

        public override string GetDisplayName()
        {
            // The offset is shown with group separators, for example 1048576 as 1,048,576, and the
            // label is appended in parentheses only when present.
            if (string.IsNullOrEmpty(VolumeLabel))
                return Properties.Resources.PossibleFatPartitionAtOffset + PartitionOffset.ToString("n0");

            return Properties.Resources.PossibleFatPartitionAtOffset + PartitionOffset.ToString("n0") + $" ({VolumeLabel})";
        }

        public override Dictionary<string, string> GetProperties(IReadOnlySet<string> excludedProperties)
        {
            return [];
        }
    }
}
