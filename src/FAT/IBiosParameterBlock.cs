/*
 * Describes a FAT BIOS parameter block: sector and cluster geometry, FAT location and size, root
 * cluster and sector count. It also reads the FAT, reads directory entries from a given cluster or
 * from the root, copies a file's clusters into a target stream, and validates the block itself or
 * a file's clusters. Because it extends IClusterOwner, it also carries in-use and validity flags
 * and a last-access time.
 */
using System.Collections.Generic;
using System.IO;
using WinFileSearch.Interfaces;
using WinFileSearch.Models;
using WinFileSearch.Properties;

namespace WinFileSearch.FAT;

internal interface IBiosParameterBlock : IClusterOwner
{
    public ushort BytesPerSector { get; set; }
    public byte NumberOfFats { get; }
    public ushort ReservedSectors { get; }
    public uint SectorsPerCluster { get; }

    public bool? ClnShut();
    /// <summary>
    /// Takes the first cluster and a cluster collection, the boot sector, the source partition
    /// stream and the target stream, along with the file size and an in-use flag.
    /// </summary>
    public void CopyAllClusters(uint firstCluster, ICollection<uint> clusters, BootSector bootSector, IPartitionStream partitionStream, Stream targetStream, ulong fileSize, bool isUsed);
    public IBiosParameterBlockForDiskScan DuplicateForDiskScan();
    public ushort GetBackupBootSector();
    public int GetBiosParameterBlockSize();
    public ulong GetFatOffsetInBytes();
    public ulong GetOffset(uint clusterIndex);
    public uint GetRootCluster();
    public ulong GetSectorCount();
    public uint GetSectorsPerFAT();
    public bool IsFatValid();
    public void ReadFAT(IPartitionStream partitionStream);
    /// <summary>
    /// Takes a cluster owner separate from this block, and a LoadingProgress that receives the
    /// processed clusters.
    /// </summary>
    public IReadOnlyList<IDirectoryEntry> ReadDirectoryEntries(IPartitionStream partitionStream, BootSector bootSector, IClusterOwner clusterOwner, uint clusterIndex, LoadingProgress processedClusters);
    public IReadOnlyList<IDirectoryEntry> ReadRootDirectoryEntries(IPartitionStream partitionStream, BootSector bootSector, LoadingProgress processedClusters);
    public bool Validate();
    /// <summary>
    /// Overload of Validate that also returns its error messages as strings.
    /// </summary>
    public bool Validate(out List<string> errorMessages);
    public bool ValidateAllClusters(IDirectoryEntry fileEntry, LoadingProgress clusters);
    public bool ValidateCluster(IDirectoryEntry directoryEntry, LoadingProgress clusters);
}
