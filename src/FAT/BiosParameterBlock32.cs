/*
 * Reads a FAT32 parameter block and its file allocation table, then uses the table to follow
 * cluster chains: copying files, validating entries and listing directories. The span constructor
 * fills the header fields. ReadFAT must run next, because Fat starts empty and every chain method
 * treats an index at or beyond Fat.Count as out of range. ReadFAT also takes the end-of-chain
 * values from entry 1 of the table, and IsEndOfClusterChain compares links against them. Callers
 * pass shared collections (clusters, LoadingProgress) that record visited clusters, so a chain
 * that loops or runs into claimed clusters stops instead of repeating.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WinFileSearch.Interfaces;
using WinFileSearch.Properties;

namespace WinFileSearch.FAT
{
    internal class BiosParameterBlock32 : BiosParameterBlockBase
    {
        /// <summary>
        /// The 32-bit total sector count; GetSectorCount uses it only when the 16-bit SmallSectors
        /// is zero.
        /// </summary>
        public uint LargeSectors { get; private set; }
        public uint LargeSectorsPerFat { get; private set; }
        public ushort ExtFlags { get; private set; }
        public ushort FS_Version { get; private set; }
        public uint RootDirStrtClus { get; private set; }
        public ushort FSInfoSec { get; private set; }
        public ushort BkUpBootSec { get; private set; }
        public ushort[] Reserved { get; private set; }
        /// <summary>
        /// Raw 32-bit entries of one FAT copy, indexed by cluster number, with the upper 4 bits
        /// still present; empty until ReadFAT succeeds.
        /// </summary>
        protected IReadOnlyList<uint> Fat { get; set; }

        /// <summary>
        /// Both end-of-chain values start at their defaults and ReadFAT overwrites them from entry
        /// 1. A link equal to either value ends a chain.
        /// </summary>
        protected uint EndOfClusterChainMark { get; set; } = 0x0FFFFFFF;
        protected uint EndOfClusterChainMask { get; set; } = 0x0FFFFFF8;

        // Masks to include only the lower 28 bits for FAT32.
        // The upper 4 bits are reserved: https://support.microsoft.com/en-in/topic/windows-masks-four-most-significant-bits-of-fat32-file-allocation-table-entries-e13c228e-ad46-0ad3-a95c-843ebc281c7b
        protected const int CLUSTER_INDEX_MASK = 0x0FFFFFFF;
        private const int END_OF_CLUSTER_CHAIN_MASK = 0x0FFFFFF8;
        /// <summary>
        /// The clean-shutdown and hard-error bits (27, 26) of FAT entry 1; a dirty volume clears
        /// them there but not at the chains' ends.
        /// </summary>
        protected const uint CLEAN_SHUTDOWN_AND_HARD_ERROR_BITS = 0x0C000000;

        public const uint BGBPB_F_ActiveFATMsk = 0x0F;

        public const uint BGBPB_F_NoFATMirror = 0x80;

        /// <summary>
        /// A zero FAT entry marks a free cluster, which is also what a cleared link of an unused
        /// entry's chain looks like.
        /// </summary>
        public const uint FreeClusterMark = 0;

        /// <summary>
        /// Every field is copied, and Reserved and Fat go into new collections, so the duplicate
        /// can rebuild its table without altering the source block.
        /// </summary>
        public BiosParameterBlock32(BiosParameterBlock32 biosParameterBlock32)
            : base(biosParameterBlock32)
        {
            LargeSectors = biosParameterBlock32.LargeSectors;
            LargeSectorsPerFat = biosParameterBlock32.LargeSectorsPerFat;
            ExtFlags = biosParameterBlock32.ExtFlags;
            FS_Version = biosParameterBlock32.FS_Version;
            RootDirStrtClus = biosParameterBlock32.RootDirStrtClus;
            FSInfoSec = biosParameterBlock32.FSInfoSec;
            BkUpBootSec = biosParameterBlock32.BkUpBootSec;
            Reserved = biosParameterBlock32.Reserved.ToArray();
            Fat = biosParameterBlock32.Fat.ToList();
        }

        /// <summary>
        /// Offsets are relative to the parameter block start: the base constructor reads bytes 0 to
        /// 20 and these fields continue from 21. Reserved takes six ushorts from 41 to 52, which is
        /// why GetBiosParameterBlockSize returns 53.
        /// </summary>
        public BiosParameterBlock32(ReadOnlySpan<byte> buffer)
            : base(buffer)
        {
            LargeSectors = BitConverter.ToUInt32(buffer.Slice(21, 4));
            LargeSectorsPerFat = BitConverter.ToUInt32(buffer.Slice(25, 4));
            ExtFlags = BitConverter.ToUInt16(buffer.Slice(29, 2));
            FS_Version = BitConverter.ToUInt16(buffer.Slice(31, 2));
            RootDirStrtClus = BitConverter.ToUInt32(buffer.Slice(33, 4));
            FSInfoSec = BitConverter.ToUInt16(buffer.Slice(37, 2));
            BkUpBootSec = BitConverter.ToUInt16(buffer.Slice(39, 2));
            Reserved = new ushort[6];

            for(int i = 0; i < Reserved.Length; ++i)
            {
                Reserved[i] = BitConverter.ToUInt16(buffer.Slice(41 + i * 2, 2));
            }

            // No table is loaded yet; ReadFAT fills it.
            Fat = new List<uint>();
        }

        /// <summary>
        /// Writes a file to targetStream by following its FAT chain from firstCluster until
        /// fileSize bytes are written. The clusters collection is shared across calls, so a cluster
        /// already in it is never copied again, and chains that loop also stop. A read failure on
        /// one cluster does not stop the copy; failures are collected and thrown together as an
        /// AggregateException when the walk ends.
        /// </summary>
        public override void CopyAllClusters(uint firstCluster, ICollection<uint> clusters, BootSector bootSector, IPartitionStream partitionStream, Stream targetStream, ulong fileSize, bool isUsed)
        {
            if((firstCluster >= Fat.Count) || clusters.Contains(firstCluster))
            {
                return;
            }

            ulong remainingSize = fileSize;
            var clusterExceptions = new List<Exception>();
            // CopyCluster returns a failure instead of throwing, and it lowers remainingSize even
            // when the read fails. The walk therefore still advances by one cluster per step.
            var ex = CopyCluster(GetOffset(firstCluster), bootSector, partitionStream, targetStream, ref remainingSize);
            
            clusters.Add(firstCluster);

            // A file that fits in its first cluster needs no FAT lookup, and its single failure,
            // if any, is thrown as it is.
            if (remainingSize == 0)
            {
                if (ex != null)
                {
                    throw ex;
                }

                return;
            }
            else if (ex != null)
            {
                clusterExceptions.Add(ex);
            }

            uint clusterIndex = firstCluster;

            while (remainingSize > 0)
            {
                // If the file is not in use and its link reads as FreeClusterMark,
                // TryGetNextFreeClusterIndex takes the next free entry after the current cluster
                // as the continuation. If no free entry remains, the copy fails with
                // UnableToDetermineEOF.
                uint nextClusterIndex = GetNextClusterIndex(clusterIndex);

                if(IsEndOfClusterChain(nextClusterIndex))
                {
                    if (clusterExceptions.Count > 0)
                    {
                        throw new AggregateException(clusterExceptions);
                    }
                    else
                    {
                        break;
                    }
                }
                else if(!isUsed && nextClusterIndex == FreeClusterMark && !TryGetNextFreeClusterIndex(clusterIndex, out nextClusterIndex))
                {
                    ex = new Exception(Resources.UnableToDetermineEOF);

                    if (clusterExceptions.Count == 0)
                    {
                        throw ex;
                    }
                    else
                    {
                        clusterExceptions.Add(ex);
                        throw new AggregateException(clusterExceptions);

                    }
                }

                clusterIndex = nextClusterIndex;

                // Running past the table or reaching a cluster already copied ends the walk
                // quietly, and whatever was written so far stays in targetStream.
                if ((clusterIndex >= Fat.Count) || clusters.Contains(clusterIndex))
                {
                    if (clusterExceptions.Count > 0)
                    {
                        throw new AggregateException(clusterExceptions);
                    }
                    else
                    {
                        break;
                    }
                }

                ex = CopyCluster(GetOffset(clusterIndex), bootSector, partitionStream, targetStream, ref remainingSize);

                if (ex != null)
                {
                    clusterExceptions.Add(ex);
                }

                // The cluster is recorded only after its copy is attempted, so a later link back
                // to it ends the walk.
                clusters.Add(clusterIndex);
            }

            if (clusterExceptions.Count > 0)
            {
                throw new AggregateException(clusterExceptions);
            }
        }

        public override IBiosParameterBlockForDiskScan DuplicateForDiskScan()
        {
            return new BiosParameterBlock32ForDiskScan(this);
        }

        /// <summary>
        /// Clusters are numbered from 2 at the start of the data region, which follows the reserved
        /// sectors and all FAT copies. Example: 32 reserved sectors, 2 FATs of 1000 sectors, 8
        /// sectors per cluster and 512 bytes per sector put cluster 3 at (32 + 2000 + 1 × 8) × 512
        /// = 1,044,480.
        /// </summary>
        public override ulong GetOffset(uint clusterIndex)
        {

            return (
                       Convert.ToUInt64(ReservedSectors) + Convert.ToUInt64(LargeSectorsPerFat) * Convert.ToUInt64(NumberOfFats) +
                (Convert.ToUInt64(clusterIndex - 2) * Convert.ToUInt64(SectorsPerCluster))
                    ) * Convert.ToUInt64(BytesPerSector);
        }

        /// <summary>
        /// The 16-bit count is used whenever it is non-zero, otherwise the 32-bit count.
        /// </summary>
        public override ulong GetSectorCount()
        {
            return SmallSectors != 0 ? SmallSectors : LargeSectors;
        }

        public override uint GetSectorsPerFAT()
        {
            return LargeSectorsPerFat;
        }

        public override int GetBiosParameterBlockSize()
        {
            return 53;
        }

        /// <summary>
        /// Entry 0 is returned unmasked, upper bits included. The result is null before the table
        /// is read.
        /// </summary>
        public override uint? GetFatMedia()
        {
            if (Fat.Count < 1)
            {
                return null;
            }

            return Fat[0];
        }

        /// <summary>
        /// Reads bit 27 of entry 1. The result is null while the table has fewer than two entries,
        /// such as before ReadFAT.
        /// </summary>
        public override bool? ClnShut()
        {
            if (Fat.Count < 2)
            {
                return null;
            }

            return ((Fat[1] & 0x08000000u) == 0x08000000u);
        }

        /// <summary>
        /// Reads bit 26 of entry 1, with the same null rule as ClnShut.
        /// </summary>
        public override bool? HrdErr()
        {
            if (Fat.Count < 2)
            {
                return null;
            }

            return ((Fat[1] & 0x04000000u) == 0x04000000u);
        }

        /// <summary>
        /// Only the first cluster is checked and claimed. The result is false when that cluster
        /// lies outside the table or LoadingProgress already reports it for this entry; otherwise
        /// the cluster is recorded for directoryEntry.
        /// </summary>
        public override bool ValidateCluster(IDirectoryEntry directoryEntry, LoadingProgress clusters)
        {
            if (directoryEntry.FirstCluster >= Fat.Count)
            {
                return false;
            }

            if (clusters.IsClusterProcessed(directoryEntry, directoryEntry.FirstCluster))
            {
                return false;
            }

            clusters.AddProcessedCluster(directoryEntry.FirstCluster, directoryEntry);
            return true;
        }

        /// <summary>
        /// Walks the whole chain and records each cluster for fileEntry. It returns false as soon
        /// as a link leaves the table or reaches a cluster already processed, and clusters recorded
        /// before that stay recorded. An end-of-chain value ends the walk with true, and so does a
        /// free link for an entry that is not in use.
        /// </summary>
        public override bool ValidateAllClusters(IDirectoryEntry fileEntry, LoadingProgress clusters)
        {
            if ((fileEntry.FirstCluster >= Fat.Count) || clusters.IsClusterProcessed(fileEntry, fileEntry.FirstCluster))
            {
                return false;
            }

            clusters.AddProcessedCluster(fileEntry.FirstCluster, fileEntry);
            uint clusterIndex = fileEntry.FirstCluster;

            while (true)
            {
                clusterIndex = GetNextClusterIndex(clusterIndex);

                if(IsEndOfClusterChain(clusterIndex))
                {
                    break;
                }
                else if(!fileEntry.IsUsed && (clusterIndex == FreeClusterMark))
                {
                    break;
                }
                else if ((clusterIndex >= Fat.Count) || clusters.IsClusterProcessed(fileEntry, clusterIndex))
                {
                    return false;
                }

                clusters.AddProcessedCluster(clusterIndex, fileEntry);
            }

            return true;
        }

        public override ushort GetBackupBootSector()
        {
            return BkUpBootSec;
        }

        public override uint? GetFat(int index)
        {
            // The low 28 bits are returned, as GetNextClusterIndex uses them.
            return new uint?(Fat[index] & CLUSTER_INDEX_MASK);
        }

        public override uint GetRootCluster()
        {
            return RootDirStrtClus;
        }

        /// <summary>
        /// Entries 0 and 1 are not cluster links, so at least one entry beyond them is required.
        /// </summary>
        public override bool IsFatValid()
        {
            return Fat.Count > 2;
        }

        /// <summary>
        /// Loads one FAT copy starting at the stream's current position, so the caller must first
        /// position the stream at the first FAT. Copies are tried in order and the first one read
        /// in full is kept; if a read throws, the loop seeks past that copy and tries the next.
        /// When the size checks fail or a copy does not fit in the partition, Fat keeps its earlier
        /// contents.
        /// </summary>
        public override void ReadFAT(IPartitionStream partitionStream)
        {
            uint length = (LargeSectorsPerFat * Convert.ToUInt32(BytesPerSector));

            // Eight bytes hold only entries 0 and 1, which leaves no cluster entries.
            if (length <= 8)
            {
                return;
            }

            // The FAT's byte size becomes an entry count and is checked against an upper bound on
            // clusters. Example: 1000 sectors × 512 bytes = 512,000 bytes = 128,000 entries,
            // accepted only if sector count ÷ sectors per cluster is at least 128,000. Shifting
            // back rounds the size down to whole 4-byte entries.
            length >>= 2;

            if (length > Convert.ToUInt64(GetSectorCount()) / Convert.ToUInt64(SectorsPerCluster))
            {
                return;
            }

            length <<= 2;

            var buffer = new byte[length];
            var data = new List<uint>();

            for (int i = 0; i < NumberOfFats; ++i)
            {
                // Returning here leaves Fat unchanged, even after earlier copies failed.
                if (length > partitionStream.GetRemainderSize())
                {
                    return;
                }

                var address = partitionStream.CurrentPosition;

                try
                {
                    if (partitionStream.Read(buffer, 0, buffer.Length) == buffer.Length)
                    {
                        data.Capacity = buffer.Length >> 2;
                        data.Add(BitConverter.ToUInt32(buffer, 0));

                        uint entry = BitConverter.ToUInt32(buffer, 4);
                        data.Add(entry);
                        // Entry 1 holds this volume's end-of-chain value, which replaces the
                        // defaults; its clean-shutdown and hard-error bits are set back.
                        uint endOfChain = entry | CLEAN_SHUTDOWN_AND_HARD_ERROR_BITS;
                        // Example: a dirty volume whose entry 1 is 0x07FFFFFF becomes 0x0FFFFFFF
                        // after the OR. The mark keeps 0x0FFFFFFF, and the mask form becomes
                        // 0x0FFFFFF8.
                        EndOfClusterChainMark = endOfChain & CLUSTER_INDEX_MASK;
                        EndOfClusterChainMask = endOfChain & END_OF_CLUSTER_CHAIN_MASK;

                        for (int j = 8; j < buffer.Length; j += 4)
                        {
                            data.Add(BitConverter.ToUInt32(buffer, j));
                        }

                        // The first complete copy ends the loop, and later copies are not read.
                        break;
                    }
                }
                catch
                {
                    // Seeking to the next copy's start lets the loop try that copy after a failed
                    // read.
                    partitionStream.Seek(address + Convert.ToUInt64(length));
                }
            }

            Fat = data;
        }

        /// <summary>
        /// Lists a directory by reading every cluster of its chain into one map keyed by name, then
        /// sorting. Each cluster is recorded for clusterOwner before it is read. The walk stops at
        /// an end-of-chain link, a free link or a cluster already processed, and a cluster index
        /// beyond the table throws FatException.
        /// </summary>
        public override IReadOnlyList<IDirectoryEntry> ReadDirectoryEntries(IPartitionStream partitionStream, BootSector bootSector, IClusterOwner clusterOwner, uint clusterIndex, LoadingProgress processedClusters)
        {
            var directoryEntries = new Dictionary<string, List<IDirectoryEntry>>();

            while (true)
            {
                if (clusterIndex >= Fat.Count)
                {
                    throw new FatException(Resources.InvalidFATClusterIndex);
                }

                processedClusters.AddProcessedCluster(clusterIndex, clusterOwner);
                ReadDirectoryEntries(partitionStream, directoryEntries, bootSector, clusterIndex);
                uint nextClusterIndex = GetNextClusterIndex(clusterIndex);

                if ((IsEndOfClusterChain(nextClusterIndex) == true)
                 || (nextClusterIndex == FreeClusterMark)
                 || processedClusters.IsClusterProcessed(clusterOwner, nextClusterIndex))
                {
                    break;
                }

                clusterIndex = nextClusterIndex;
            }

            return SortDirectoryEntries(directoryEntries);
        }

        /// <summary>
        /// The root directory's clusters are recorded with this block as their owner, since it
        /// implements IClusterOwner.
        /// </summary>
        public override IReadOnlyList<IDirectoryEntry> ReadRootDirectoryEntries(IPartitionStream partitionStream, BootSector bootSector, LoadingProgress processedClusters)
        {
            return ReadDirectoryEntries(partitionStream, bootSector, this, RootDirStrtClus, processedClusters);
        }

        /// <summary>
        /// Reads one cluster and parses its 32-byte entries into directoryEntries; a short read
        /// adds nothing. Long-name pieces are gathered in order until the short entry they belong
        /// to, and a zero first byte ends the listing for this cluster.
        /// </summary>
        protected void ReadDirectoryEntries(IPartitionStream partitionStream, Dictionary<string, List<IDirectoryEntry>> directoryEntries, BootSector bootSector, uint clusterIndex)
        {
            var buffer = new byte[SectorsPerCluster * BytesPerSector];
            partitionStream.Seek(GetOffset(clusterIndex));

            if(partitionStream.Read(buffer, 0, buffer.Length) != buffer.Length)
            {
                return;
            }

            var longFileNames = new List<LongFileNameEntry>();

            for (int i = 0; i < buffer.Length; i += 32)
            {
                var directoryEntryBuffer = new ReadOnlySpan<byte>(buffer, i, 32);

                if (directoryEntryBuffer[0] == 0)
                {
                    break;
                }
                else if (DirectoryEntry.IsLongFileName(directoryEntryBuffer[11]))
                {
                    longFileNames.Add(new LongFileNameEntry(directoryEntryBuffer));
                }
                else
                {
                    AddDirectoryEntry(directoryEntries, buffer, longFileNames, i, directoryEntryBuffer);
                }
            }
        }

        /// <summary>
        /// Offset 25 from the parameter block start is LargeSectorsPerFat, as in the span
        /// constructor, and a non-zero value is taken as the FAT32 layout. Example: startIndex 0
        /// reads bytes 36 to 39.
        /// </summary>
        public static bool ValidateBuffer(byte[] buffer, uint startIndex)
        {
            uint index = startIndex + BIOSPARAMETERBLOCK_OFFSET + 25;
            return (BitConverter.ToUInt32(buffer, (int)index) != 0);
        }

        /// <summary>
        /// Tests for exact equality with either stored value; both are already reduced to 28 bits.
        /// </summary>
        protected bool IsEndOfClusterChain(uint clusterIndex)
        {
            return ((clusterIndex == EndOfClusterChainMark) || (clusterIndex == EndOfClusterChainMask));
        }

        /// <summary>
        /// The upper 4 bits are masked off so the link can be compared with cluster indexes and
        /// with the end-of-chain values.
        /// </summary>
        private uint GetNextClusterIndex(uint clusterIndex)
        {
            return (Fat[Convert.ToInt32(clusterIndex)] & CLUSTER_INDEX_MASK);
        }

        /// <summary>
        /// Scans forward from the cluster after clusterIndex for the first raw entry equal to zero.
        /// Example: starting from 10, with entry 11 in use and entry 12 zero, the result is 12. If
        /// no zero entry exists, the out value is EndOfClusterChainMark and the result is false.
        /// </summary>
        private bool TryGetNextFreeClusterIndex(uint clusterIndex, out uint nextClusterIndex)
        {
            while ((++clusterIndex) < Fat.Count)
            {
                if (Fat[Convert.ToInt32(clusterIndex)] == FreeClusterMark)
                {
                    nextClusterIndex = clusterIndex;
                    return true;
                }
            }

            nextClusterIndex = EndOfClusterChainMark;
            return false;
        }
    }
}
