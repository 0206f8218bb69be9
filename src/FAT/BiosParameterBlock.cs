/*
 * Interprets the FAT12/FAT16 parameter-block fields read from a boot-sector buffer. It loads one
 * copy of the file allocation table into a list of 16-bit entries and walks cluster chains through
 * that list. The chain walks serve three jobs: copying a file's data cluster by cluster into a
 * target stream, reading a subdirectory's entries, and checking that a file's chain stays in range
 * and repeats no cluster. ReadFAT must run before any chain walk, because until then Fat is empty
 * and the range checks reject every cluster. ReadFAT also sets the end-of-chain value, taken from
 * entry 1 of the table it reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using WinFileSearch.Interfaces;
using WinFileSearch.Models;
using WinFileSearch.Properties;

namespace WinFileSearch.FAT
{
    internal class BiosParameterBlock : BiosParameterBlockBase
    {
        /// <summary>
        /// Each is compared with the 8 bytes at buffer offset 43, read as a little-endian ulong.
        /// Validate accepts only these two values, and ReadFAT chooses 16-bit unpacking only for
        /// the second.
        /// </summary>
        public const ulong SYSTEMID_FAT12 = 0x20202032_31544146UL;
        public const ulong SYSTEMID_FAT16 = 0x20202036_31544146UL;
        /// <summary>
        /// A table entry equal to this marks a free cluster. TryGetNextFreeClusterIndex searches
        /// for it when a deleted file's chain link has been cleared.
        /// </summary>
        public const ushort FreeClusterMark = 0;
        /// <summary>
        /// The clean-shutdown and hard-error bits (15, 14) of FAT16 entry 1; a dirty volume clears
        /// them there but not at the chains' ends.
        /// </summary>
        protected const ushort CLEAN_SHUTDOWN_AND_HARD_ERROR_BITS = 0xC000;

        /// <summary>
        /// Starts at 0xFFFF and is replaced by ReadFAT with a value derived from entry 1. Chain
        /// walks stop only when a link equals it exactly.
        /// </summary>
        protected ushort EndOfClusterChainMark { get; set; } = 0xFFFF;
        public uint LargeSectors { get; private set; }
        public byte PhysicalDiskNumber { get; private set; }
        public byte CurrentHead { get; private set; }
        public byte Signature { get; private set; }
        public uint VolumeSerialNumber { get; private set; }
        public string VolumeLabel { get; private set; }
        public ulong SystemID { get; private set; }

        /// <summary>
        /// One unpacked copy of the allocation table, indexed by cluster number. Entries 0 and 1
        /// are read for media and flag values rather than as chain links.
        /// </summary>
        protected IReadOnlyList<ushort> Fat { get; set; }

        /// <summary>
        /// Copies every field and builds a separate list from the table with ToList, so the copy
        /// and the source do not share one list.
        /// </summary>
        public BiosParameterBlock(BiosParameterBlock biosParameterBlock)
            : base(biosParameterBlock)
        {
            LargeSectors = biosParameterBlock.LargeSectors;
            PhysicalDiskNumber = biosParameterBlock.PhysicalDiskNumber;
            CurrentHead = biosParameterBlock.CurrentHead;
            Signature = biosParameterBlock.Signature;
            VolumeSerialNumber = biosParameterBlock.VolumeSerialNumber;
            VolumeLabel = biosParameterBlock.VolumeLabel;
            SystemID = biosParameterBlock.SystemID;
            Fat = biosParameterBlock.Fat.ToList();
        }

        /// <summary>
        /// Reads the extended fields at fixed offsets of buffer after the base constructor has read
        /// the common ones. The table stays empty until ReadFAT runs.
        /// </summary>
        public BiosParameterBlock(ReadOnlySpan<byte> buffer)
            : base(buffer)
        {
            LargeSectors = BitConverter.ToUInt32(buffer.Slice(21, 4));
            PhysicalDiskNumber = buffer[25];
            CurrentHead = buffer[26];
            Signature = buffer[27];
            VolumeSerialNumber = BitConverter.ToUInt32(buffer.Slice(28, 4));
            var label = buffer.Slice(32, 11);
            // All 11 label bytes are decoded as ASCII, padding included; the label is not trimmed
            // here.
            VolumeLabel = Encoding.ASCII.GetString(label);
            SystemID = BitConverter.ToUInt64(buffer.Slice(43, 8));

            Fat = new List<ushort>();
        }

        /// <summary>
        /// firstCluster is cut to its low 16 bits. clusters is shared with the caller: every copied
        /// cluster is added to it, and reaching a cluster already in it ends the copy, so a chain
        /// that loops or runs into an earlier file stops instead of repeating data. Errors from
        /// single clusters are gathered and thrown together at the end, so the rest of the file is
        /// still copied.
        /// </summary>
        public override void CopyAllClusters(uint firstCluster, ICollection<uint> clusters, BootSector bootSector, IPartitionStream partitionStream, Stream targetStream, ulong fileSize, bool isUsed)
        {
            ushort clusterIndex = Convert.ToUInt16(firstCluster & 0xFFFF);
            uint intClusterIndex = Convert.ToUInt32(clusterIndex);
            if (clusterIndex >= Fat.Count || clusters.Contains(intClusterIndex))
            {
                return;
            }

            ulong remainingFileSize = fileSize;
            List<Exception> errorExceptions = new();

            // CopyCluster takes remainingFileSize by reference, and the loop below runs only while
            // that value is above zero.
            Exception ex = CopyCluster(GetOffset(intClusterIndex), bootSector, partitionStream, targetStream, ref remainingFileSize);
            clusters.Add(intClusterIndex);
            // A file that fits in one cluster ends here, and its single error, if any, is thrown
            // as is rather than wrapped.
            if (remainingFileSize == 0)
            {
                if (ex != null)
                {
                    throw ex;
                }
                return;
            }

            if (ex != null) errorExceptions.Add(ex);

            while (remainingFileSize > 0)
            {
                ushort nextClusterIndex = GetNextClusterIndex(clusterIndex);
                if (nextClusterIndex == EndOfClusterChainMark)
                {
                    if (errorExceptions.Count > 0)
                    {
                        throw new AggregateException(errorExceptions);
                    }
                    break;
                }
                else if (!isUsed && nextClusterIndex == 0 && !TryGetNextFreeClusterIndex(clusterIndex, out nextClusterIndex))
                {
                    ex = new Exception(Resources.UnableToDetermineEOF);
                    if (errorExceptions.Count == 0)
                    {
                        throw ex;
                    }

                    errorExceptions.Add(ex);
                    throw new AggregateException(errorExceptions);
                }

                clusterIndex = nextClusterIndex;
                intClusterIndex = Convert.ToUInt32(clusterIndex);
                // An index past the table, or one already copied, ends the copy quietly unless
                // earlier clusters failed.
                if (intClusterIndex >= Fat.Count || clusters.Contains(intClusterIndex))
                {
                    if (errorExceptions.Count > 0)
                    {
                        throw new AggregateException(errorExceptions);
                    }
                    break;
                }

                ex = CopyCluster(GetOffset(intClusterIndex), bootSector, partitionStream, targetStream, ref remainingFileSize);
                if (ex != null)
                {
                    errorExceptions.Add(ex);
                }

                clusters.Add(intClusterIndex);
            }

            // Reached when the file size runs out; errors collected from clusters are still
            // reported.
            if (errorExceptions.Count > 0)
            {
                throw new AggregateException(errorExceptions);
            }
        }

        public override IBiosParameterBlockForDiskScan DuplicateForDiskScan()
        {
            return new BiosParameterBlockForDiskScan(this);
        }

        public override ushort GetBackupBootSector()
        {
            return 0xFFFF;
        }

        /// <summary>
        /// Returns the byte offset of a data cluster. The data area starts after the reserved
        /// sectors, all FAT copies and the fixed root directory, and clusters are numbered from 2.
        /// Example: 1 reserved sector, 2 FATs of 9 sectors, and 224 root entries of 32 bytes in
        /// 512-byte sectors give 19 + 14 = 33 sectors. Cluster 2 then starts at 33 × 512 = 16896,
        /// and with 1 sector per cluster, cluster 3 starts at 17408.
        /// </summary>
        public override ulong GetOffset(uint clusterIndex)
        {
            ulong fatStart = Convert.ToUInt64(ReservedSectors) + Convert.ToUInt64(SectorsPerFat) * Convert.ToUInt64(NumberOfFats);
            // Rounds the root directory size up to whole sectors: 224 × 32 = 7168 bytes is exactly
            // 14 sectors, while 225 entries need 15.
            uint rootDirectorySectors = (DirectoryEntry.DIRECTORYENTRY_SIZE * Convert.ToUInt32(RootEntries) + Convert.ToUInt32(BytesPerSector) - 1) / Convert.ToUInt32(BytesPerSector);
            ulong dataStart = fatStart + rootDirectorySectors;
            return (dataStart + Convert.ToUInt64(clusterIndex - 2) * Convert.ToUInt64(SectorsPerCluster)) * Convert.ToUInt64(BytesPerSector);
        }

        public override ulong GetSectorCount()
        {
            // A zero 16-bit count means the size is held in the 32-bit field instead; SmallSectors
            // 0 and LargeSectors 100000 give 100000.
            return SmallSectors != 0 ? SmallSectors : LargeSectors;
        }

        public override uint GetSectorsPerFAT()
        {
            return SectorsPerFat;
        }

        public override int GetBiosParameterBlockSize()
        {
            return 0x33;
        }

        public override uint? GetFatMedia()
        {
            if (Fat.Count < 1) return null;
            return (uint)Fat[0];
        }

        /// <summary>
        /// Tests bit 15 of entry 1. Returns null when the table has fewer than two entries, as it
        /// does before ReadFAT.
        /// </summary>
        public override bool? ClnShut()
        {
            if (Fat.Count < 2) return null;
            return ((Fat[1] & 0x8000) == 0x8000);
        }

        /// <summary>
        /// Same as ClnShut, but tests bit 14.
        /// </summary>
        public override bool? HrdErr()
        {
            if (Fat.Count < 2) return null;
            return ((Fat[1] & 0x4000) == 0x4000);
        }

        public override uint? GetFat(int index)
        {
            return (uint)Fat[index];
        }

        public override uint GetRootCluster()
        {
            return 0u;
        }

        public override bool IsFatValid()
        {
            return Fat.Count > 2;
        }

        /// <summary>
        /// Reading starts at the current position of partitionStream, and nothing here seeks to the
        /// table first. Each pass reads one full copy of the table, and the first copy that is read
        /// and unpacked without an exception is used. When a read throws, the stream seeks to the
        /// start of the next copy. Fat is replaced at the end even if no copy was read, which
        /// leaves it empty.
        /// </summary>
        public override void ReadFAT(IPartitionStream partitionStream)
        {
            uint fatByteSize = Convert.ToUInt32(SectorsPerFat) * Convert.ToUInt32(BytesPerSector);
            // A table of 8 bytes or less is not read, and Fat keeps its earlier contents.
            if (fatByteSize <= 8)
            {
                return;
            }

            byte[] buffer = new byte[fatByteSize];

            List<ushort> fat = new List<ushort>();
            if (SystemID == SYSTEMID_FAT16)
            {
                for (int fatIndex = 0; fatIndex < NumberOfFats; fatIndex++)
                {
                    ulong startPosition = partitionStream.CurrentPosition;
                    try
                    {
                        if (partitionStream.Read(buffer, 0, buffer.Length) != buffer.Length)
                        {
                            continue;
                        }
                        // Two bytes per entry, so a 512-byte table gives 256 entries.
                        fat.Capacity = buffer.Length >> 1;
                        for (int index = 0; index < buffer.Length; index += 2)
                        {
                            fat.Add(BitConverter.ToUInt16(buffer, index));
                        }
                        // Entry 1 is taken as the end-of-chain value instead of a fixed constant,
                        // with its clean-shutdown and hard-error bits set back.
                        EndOfClusterChainMark = (ushort)(fat[1] | CLEAN_SHUTDOWN_AND_HARD_ERROR_BITS);
                        break;
                    }
                    catch
                    {
                        partitionStream.Seek(startPosition + Convert.ToUInt64(fatByteSize));
                        continue;
                    }
                }
            }
            else
            {
                for (int fatIndex = 0; fatIndex < NumberOfFats; fatIndex++)
                {
                    ulong startPosition = partitionStream.CurrentPosition;
                    try
                    {
                        if (partitionStream.Read(buffer, 0, buffer.Length) != buffer.Length)
                        {
                            continue;
                        }

                        // Three bytes hold two 12-bit entries, so this is about two thirds of the
                        // byte count. A 512-byte table gives a capacity of 342, and 341 entries
                        // are added, the last one from the final two bytes.
                        fat.Capacity = ((buffer.Length << 1) + 2) / 3;
                        // state -1 waits for the first byte of a three-byte group, 0 for the
                        // middle byte and 4 for the last. first8bit carries the byte that the next
                        // entry still needs.
                        int state = -1;
                        byte first8bit = 0;
                        for (int index = 0; index < buffer.Length; ++index)
                        {
                            if (state < 0)
                            {
                                first8bit = buffer[index];
                                state = 0;
                            }
                            else if (state == 0)
                            {
                                byte lowest8bit = buffer[index];

                                // Even entry: the first byte gives its low 8 bits and the low
                                // nibble of the middle byte gives its high 4 bits. Bytes AB CD EF
                                // give 0xDAB here.
                                fat.Add(Convert.ToUInt16(Convert.ToUInt16(first8bit) + ((Convert.ToUInt16(lowest8bit & 0x0F) << 8))));

                                first8bit = lowest8bit;
                                state = 4;
                            }
                            else
                            {
                                byte highest8bit = buffer[index];
                                // Odd entry: the high nibble of the middle byte gives its low 4
                                // bits and the last byte gives its high 8 bits. Bytes AB CD EF
                                // give 0xEFC.
                                fat.Add(Convert.ToUInt16(((Convert.ToUInt16(first8bit >> 4) + (Convert.ToUInt16(highest8bit) << 4)))));

                                state = -1;
                            }
                        }
                        // For FAT12, entry 1 is used unchanged as the end-of-chain value.
                        EndOfClusterChainMark = fat[1];
                        break;
                    }
                    catch
                    {
                        partitionStream.Seek(startPosition + Convert.ToUInt64(fatByteSize));
                        continue;
                    }
                }
            }

            Fat = fat;
        }

        public override IReadOnlyList<IDirectoryEntry> ReadDirectoryEntries(
            IPartitionStream partitionStream,
            BootSector bootSector,
            IClusterOwner clusterOwner,
            uint clusterIndex,
            LoadingProgress processedClusters)
        {
            // Entries from every cluster of the directory go into one dictionary, with the list
            // under each key holding all entries that share it. The result is sorted once at the
            // end.
            Dictionary<string, List<IDirectoryEntry>> directoryEntries = new Dictionary<string, List<IDirectoryEntry>>();

            while (true)
            {
                // A link outside the table aborts the whole read with an exception, whereas the
                // copy walk stops quietly in that case.
                if (clusterIndex >= Fat.Count)
                {
                    throw new FatException(Resources.InvalidFATClusterIndex);
                }

                // The cluster is marked before it is read, so the check below stops when the chain
                // leads back to any cluster already processed for this owner.
                processedClusters.AddProcessedCluster(clusterIndex, clusterOwner);

                ReadDirectoryEntries(partitionStream, directoryEntries, bootSector, clusterIndex);

                ushort nextClusterIndex = Fat[Convert.ToInt32(clusterIndex)];
                if (nextClusterIndex == EndOfClusterChainMark || processedClusters.IsClusterProcessed(clusterOwner, nextClusterIndex))
                {
                    break;
                }

                clusterIndex = nextClusterIndex;
            }

            return SortDirectoryEntries(directoryEntries);
        }

        public override IReadOnlyList<IDirectoryEntry> ReadRootDirectoryEntries(IPartitionStream partitionStream, BootSector bootSector, LoadingProgress processedClusters)
        {
            // The root directory has a fixed place and size, RootEntries slots of 32 bytes right
            // after the last FAT copy, and is not a cluster chain. With the GetOffset example it
            // starts at sector 19, byte 9728, and spans 7168 bytes.
            byte[] buffer = new byte[32 * RootEntries];

            ulong position = (Convert.ToUInt64(ReservedSectors) + Convert.ToUInt64(SectorsPerFat) * Convert.ToUInt64(NumberOfFats)) * Convert.ToUInt64(BytesPerSector);
            partitionStream.Seek(position);
            int iBytesRead = partitionStream.Read(buffer, 0, buffer.Length);
            if (iBytesRead != buffer.Length)
            {
                // A short read returns no entries rather than an error.
                return Array.Empty<FAT.DirectoryEntry>();
            }

            List<LongFileNameEntry> longFileNames = new List<LongFileNameEntry>();
            Dictionary<string, List<IDirectoryEntry>> directoryEntries = new Dictionary<string, List<IDirectoryEntry>>(RootEntries);
            for (int offset = 0; offset < buffer.Length; offset += 32)
            {
                ReadOnlySpan<byte> directoryEntryBuffer = new ReadOnlySpan<byte>(buffer, offset, 32);
                // Here AddDirectoryEntry decides when to stop, by returning false.
                if (!AddDirectoryEntry(directoryEntries, buffer, longFileNames, offset, directoryEntryBuffer))
                {
                    break;
                }
            }

            return SortDirectoryEntries(directoryEntries);
        }

        /// <summary>
        /// Reads one cluster of a subdirectory. A first byte of 0x00 ends the list, and long-name
        /// entries are gathered and passed, with the buffer and offset, to AddDirectoryEntry for
        /// the short entry that follows.
        /// </summary>
        protected void ReadDirectoryEntries(IPartitionStream partitionStream, Dictionary<string, List<IDirectoryEntry>> directoryEntries, BootSector bootSector, uint clusterIndex)
        {
            byte[] buffer = new byte[SectorsPerCluster * BytesPerSector];

            partitionStream.Seek(GetOffset(clusterIndex));

            int iBytesRead = partitionStream.Read(buffer, 0, buffer.Length);
            if (iBytesRead != buffer.Length)
            {
                // A short read leaves the dictionary unchanged.
                return;
            }

            List<LongFileNameEntry> longFileNames = new List<LongFileNameEntry>();

            for (int offset = 0; offset < buffer.Length; offset += 32)
            {
                ReadOnlySpan<byte> directoryEntryBuffer = new ReadOnlySpan<byte>(buffer, offset, 32);
                if (directoryEntryBuffer[0] == 0x00)
                {
                    break;
                }

                if (DirectoryEntry.IsLongFileName(directoryEntryBuffer[11]))
                {
                    longFileNames.Add(new LongFileNameEntry(directoryEntryBuffer));
                    continue;
                }

                AddDirectoryEntry(directoryEntries, buffer, longFileNames, offset, directoryEntryBuffer);
            }
        }

        /// <summary>
        /// Requires the base checks to pass and one of the two system IDs.
        /// </summary>
        public override bool Validate()
        {
            if (!base.Validate()) return false;
            return SystemID == SYSTEMID_FAT12 || SystemID == SYSTEMID_FAT16;
        }

        public override bool Validate(out List<string> errorMessages)
        {
            // Unlike Validate, this checks the system ID even when the base checks fail, so all
            // messages are gathered.
            var isValid = base.Validate(out errorMessages);
            if (SystemID != SYSTEMID_FAT12 && SystemID != SYSTEMID_FAT16)
            {
                errorMessages.Add(Resources.InvalidFATSystemID);
                isValid = false;
            }

            return isValid;
        }

        /// <summary>
        /// Walks a file's chain only to record its clusters under fileEntry in clusters. Returns
        /// true at the end-of-chain value, or for a deleted file at a link of 0. Returns false when
        /// a link leaves the table or reaches a cluster already recorded for the entry. Unlike
        /// CopyAllClusters, it does not search for a free cluster after a 0 link.
        /// </summary>
        public override bool ValidateAllClusters(IDirectoryEntry fileEntry, LoadingProgress clusters)
        {
            ushort clusterIndex = Convert.ToUInt16(fileEntry.FirstCluster & 0xFFFF);
            if (clusterIndex >= Fat.Count || clusters.IsClusterProcessed(fileEntry, clusterIndex))
            {
                return false;
            }

            clusters.AddProcessedCluster(clusterIndex, fileEntry);

            while (true)
            {
                clusterIndex = GetNextClusterIndex(clusterIndex);
                if (clusterIndex == EndOfClusterChainMark)
                {
                    return true;
                }

                if (!fileEntry.IsUsed && clusterIndex == 0)
                {
                    return true;
                }

                uint intClusterIndex = Convert.ToUInt32(clusterIndex);
                if (intClusterIndex >= Fat.Count || clusters.IsClusterProcessed(fileEntry, intClusterIndex))
                {
                    return false;
                }

                clusters.AddProcessedCluster(intClusterIndex, fileEntry);
            }
        }

        /// <summary>
        /// Checks raw bytes before any block is built. The 16-bit value at startIndex + 0x16 must
        /// be nonzero, and the 8 bytes at startIndex + 0x36 must equal one of the two system IDs.
        /// With startIndex 0, these are offsets 22 and 54.
        /// </summary>
        public static bool ValidateBuffer(byte[] buffer, uint startIndex)
        {
            uint index = startIndex + 0x0B + 0x0B;
            if (BitConverter.ToUInt16(buffer, (int)index) == 0) return false;

            index += 32;
            ulong systemId = BitConverter.ToUInt64(buffer, (int)index);
            if (systemId != SYSTEMID_FAT12 && systemId != SYSTEMID_FAT16)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks and records only the first cluster, without following the chain.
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

        private ushort GetNextClusterIndex(ushort clusterIndex)
        {
            return Fat[Convert.ToInt32(clusterIndex)];
        }

        /// <summary>
        /// Scans upward from the entry after clusterIndex and returns the first free entry. If none
        /// is left, it outputs the end-of-chain value and false.
        /// </summary>
        private bool TryGetNextFreeClusterIndex(ushort clusterIndex, out ushort nextClusterIndex)
        {
            while (++clusterIndex < Fat.Count)
            {
                if (Fat[clusterIndex] == FreeClusterMark)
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
