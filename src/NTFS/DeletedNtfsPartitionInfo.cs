/*
 * Describes an NTFS partition located from a boot sector found at some offset on a disk, with no
 * logical drives attached. Size and offsets come from the boot sector. An optional master file
 * table adds extra properties when present.
 */
using System;
using System.Collections.Generic;
using WinFileSearch.Interfaces;
using WinFileSearch.Models;
using WinFileSearch.Properties;

namespace WinFileSearch.NTFS
{
    /// <summary>
    /// Class for holding data about an NTFS partition.
    /// </summary>
    /// <remarks>
    /// See http://ntfs.com/ntfs-partition-boot-sector.htm
    /// </remarks>
    internal class DeletedNtfsPartitionInfo : NtfsPartitionInfoBase
    {
        /// <summary>
        /// No logical drive maps to this partition, so an empty array is returned.
        /// </summary>
        public override IReadOnlyList<LogicalDriveInfo> LogicalDrives { get => Array.Empty<LogicalDriveInfo>(); }
        /// <summary>
        /// Multiplies total sectors by bytes per sector, e.g. 1,000,000 sectors of 512 bytes gives
        /// 512,000,000.
        /// </summary>
        public override ulong? Size => BootSector.TotalSectors * BootSector.BytesPerSector;
        /// <summary>
        /// Both offset properties fall back to 0 when the boot sector has no partition offset.
        /// </summary>
        public override ulong StartingOffset => (!BootSector.PartitionOffset.HasValue) ? 0 : Convert.ToUInt64(BootSector.PartitionOffset.Value);
        public override ulong PartitionOffset => Convert.ToUInt64(BootSector.PartitionOffset ?? 0);

        public DeletedNtfsPartitionInfo(DiskInfo diskInfo, PartitionBootSector bootSector, MasterFileTable? mft) : base(diskInfo, bootSector)
        {
            MFT = mft;
        }

        /// <summary>
        /// Appends the offset with group separators in the current culture; under en-US, 1048576
        /// shows as 1,048,576.
        /// </summary>
        public override string GetDisplayName() => Resources.PossibleNtfsPartitionAtOffset + PartitionOffset.ToString("n0");

        public override Dictionary<string, string?> GetProperties(IReadOnlySet<string> excludedProperties)
        {
            var properties = new Dictionary<string, string?>
            {
                { "PartitionOffset", BootSector.PartitionOffset.ToString() },
                { "OemId", BootSector.OemId },
                { "ClustersPerFileRecord", BootSector.ClustersPerFileRecord.ToString() },
                { "ClustersPerIndexBlock", BootSector.ClustersPerIndexBlock.ToString() },
                { "ClusterSize", BootSector.GetClusterSize().ToString() },
                { "FileRecordSize", BootSector.GetFileRecordSize().ToString() },
                { "MftStartLcn", BootSector.MftStartLcn.ToString() },
                { "Mft2StartLcn", BootSector.Mft2StartLcn.ToString() },
                { "TotalFileCount", TotalFileCount.ToString() },
                { "VolumeSerialNumber", BootSector.VolumeSerialNumber.ToString() },
            };

            // MFT details appear only when a table was passed in. RecordType is shown in hex, and
            // the byte counts use group separators.
            if (MFT != null)
            {
                properties.Add("RecordType", MFT.RecordType.ToString("x"));
                properties.Add("HasBitmap", MFT.GetBitmapAttribute() != null ? "true" : "false");
                properties.Add("HasData", MFT.GetDataAttributes().Count > 0 ? "true" : "false");
                properties.Add("BytesInUse", MFT.BytesInUse.ToString("n0"));
                properties.Add("BytesAllocated", MFT.BytesAllocated.ToString("n0"));
            }

            // Exclusions are applied after every property is built, so any key can be dropped,
            // including the MFT ones. Names that are not present are ignored.
            foreach (var excludedProperty in excludedProperties)
            {
                if (properties.ContainsKey(excludedProperty))
                    properties.Remove(excludedProperty);
            }

            return properties;
        }
    }
}
