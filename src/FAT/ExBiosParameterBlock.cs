/*
 * Parses an exFAT boot region into volume geometry, loads one copy of the cluster chain table, and
 * uses it to walk cluster chains on a partition stream. ReadFAT must run before any chain work:
 * until then Fat is empty, so directory reads throw and chain checks fail. Directory reading
 * follows a directory's chain cluster by cluster, decodes 32-byte entries into entry sets, groups
 * them by long name and renames duplicates. The validate methods record every cluster they visit
 * in a shared LoadingProgress so that a cluster claimed twice is caught. CopyAllClusters follows a
 * file's chain and writes its bytes to a target stream, gathering read errors as it goes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using WinFileSearch.Interfaces;
using WinFileSearch.Properties;

namespace WinFileSearch.FAT
{
    internal class ExBiosParameterBlock : IBiosParameterBlock, IClusterOwner
    {
        public const uint FreeClusterMark = 0x00000000;
        public const uint BadClusterMark = 0xfffffff7;

        private const uint CLUSTER_INDEX_MASK = 0xFFFFFFFF;

        public ulong PartitionOffset { get; private set; }
        public ulong VolumeLength { get; private set; }
        public uint FatOffset { get; private set; }
        public uint FatLength { get; private set; }
        public uint ClusterHeapOffset { get; private set; }
        public uint ClusterCount { get; private set; }
        public uint FirstClusterOfRootDirectory { get; private set; }
        public uint VolumeSerialNumber { get; private set; }
        public ushort FileSystemRevision { get; private set; }
        public ushort VolumeFlags { get; private set; }

        public byte BytesPerSectorShift { get; private set; }
        public byte SectorsPerClusterShift { get; private set; }
        public byte NumberOfFats { get; private set; }
        public byte DriveSelect { get; private set; }
        public byte PercentInUse { get; private set; }
        public byte[] Reserved { get; private set; }
        public byte[] BootCode { get; private set; }

        protected IReadOnlyList<uint> Fat { get; set; }
        /// <summary>
        /// Starts as all ones and is replaced by FAT entry 1 when ReadFAT loads a table; every
        /// chain walk compares links against this value to find the end.
        /// </summary>
        public uint EndOfClusterChainMark { get; protected set; } = 0xFFFFFFFF;

        /// <summary>
        /// The span starts at field offset 0 of the parameter block; ValidateBuffer reads the same
        /// fields at startIndex + 0x40, so the caller passes the sector sliced from there. Every
        /// multi-byte field is read with BitConverter, in the host's byte order.
        /// </summary>
        public ExBiosParameterBlock(ReadOnlySpan<byte> buffer)
        {
            PartitionOffset = BitConverter.ToUInt64(buffer.Slice(0, 8));
            VolumeLength = BitConverter.ToUInt64(buffer.Slice(8, 8));
            FatOffset = BitConverter.ToUInt32(buffer.Slice(16, 4));
            FatLength = BitConverter.ToUInt32(buffer.Slice(20, 4));
            ClusterHeapOffset = BitConverter.ToUInt32(buffer.Slice(24, 4));
            ClusterCount = BitConverter.ToUInt32(buffer.Slice(28, 4));
            FirstClusterOfRootDirectory = BitConverter.ToUInt32(buffer.Slice(32, 4));
            VolumeSerialNumber = BitConverter.ToUInt32(buffer.Slice(36, 4));
            FileSystemRevision = BitConverter.ToUInt16(buffer.Slice(40, 2));
            VolumeFlags = BitConverter.ToUInt16(buffer.Slice(42, 2));

            BytesPerSectorShift = buffer[44];
            // A shift of 9 gives 1 << 9 = 512 bytes per sector.
            BytesPerSector = Convert.ToUInt16(1 << BytesPerSectorShift);
            SectorsPerClusterShift = buffer[45];
            NumberOfFats = buffer[46];
            DriveSelect = buffer[47];
            PercentInUse = buffer[48];
            Reserved = buffer.Slice(49, 7).ToArray();
            BootCode = buffer.Slice(56, 390).ToArray();

            // An empty table makes IsFatValid false until ReadFAT succeeds.
            Fat = new List<uint>();
        }

        /// <summary>
        /// Copies every field, but Reserved, BootCode and the Fat list are the same objects as the
        /// source's, not clones, so both instances read the same loaded table.
        /// </summary>
        public ExBiosParameterBlock(ExBiosParameterBlock exBiosParameterBlock)
        {
            PartitionOffset = exBiosParameterBlock.PartitionOffset;
            VolumeLength = exBiosParameterBlock.VolumeLength;
            FatOffset = exBiosParameterBlock.FatOffset;
            FatLength = exBiosParameterBlock.FatLength;
            ClusterHeapOffset = exBiosParameterBlock.ClusterHeapOffset;
            ClusterCount = exBiosParameterBlock.ClusterCount;
            FirstClusterOfRootDirectory = exBiosParameterBlock.FirstClusterOfRootDirectory;
            VolumeSerialNumber = exBiosParameterBlock.VolumeSerialNumber;
            FileSystemRevision = exBiosParameterBlock.FileSystemRevision;
            VolumeFlags = exBiosParameterBlock.VolumeFlags;
            BytesPerSectorShift = exBiosParameterBlock.BytesPerSectorShift;
            BytesPerSector = exBiosParameterBlock.BytesPerSector;
            SectorsPerClusterShift = exBiosParameterBlock.SectorsPerClusterShift;
            NumberOfFats = exBiosParameterBlock.NumberOfFats;
            DriveSelect = exBiosParameterBlock.DriveSelect;
            PercentInUse = exBiosParameterBlock.PercentInUse;
            Reserved = exBiosParameterBlock.Reserved;
            BootCode = exBiosParameterBlock.BootCode;
            Fat = exBiosParameterBlock.Fat;
        }

        public ushort BytesPerSector { get; set; }

        ushort IBiosParameterBlock.ReservedSectors
        {
            get { return 1; }
        }

        /// <summary>
        /// A shift of 3 gives 1 &lt;&lt; 3 = 8 sectors per cluster.
        /// </summary>
        public uint SectorsPerCluster
        {
            get { return Convert.ToUInt32(1 << SectorsPerClusterShift); }
        }

        bool IClusterOwner.IsUsed
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Reports whether a usable FAT has been loaded; the setter throws NotSupportedException,
        /// so validity can't be forced from outside.
        /// </summary>
        bool IClusterOwner.IsValid
        {
            get
            {
                return ((IBiosParameterBlock)this).IsFatValid();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        DateTime IClusterOwner.GetLastAccessDateTime()
        {
            return DateTime.MaxValue;
        }

        bool? IBiosParameterBlock.ClnShut()
        {
            // Bit 1 of VolumeFlags marks the volume dirty, so a clean shutdown has it clear.
            return (VolumeFlags & 0x02) == 0;
        }

        /// <summary>
        /// Copies a file by following its FAT chain from firstCluster until fileSize bytes are
        /// written. Each visited cluster is added to clusters, and an already-listed or
        /// out-of-range cluster ends the walk, so a looping chain can't copy forever. Read errors
        /// don't stop the walk; they are collected and rethrown at the end, as one
        /// AggregateException when more than one may apply.
        /// </summary>
        void IBiosParameterBlock.CopyAllClusters(uint firstCluster, ICollection<uint> clusters, BootSector bootSector, IPartitionStream partitionStream, Stream targetStream, ulong fileSize, bool isUsed)
        {
            // A start cluster that is out of range or already copied produces no output and no
            // error.
            if (firstCluster >= Fat.Count || clusters.Contains(firstCluster))
            {
                return;
            }

            var remainingSize = fileSize;
            var exceptions = new List<Exception>();

            var offset = ((IBiosParameterBlock)this).GetOffset(firstCluster);
            var e = CopyCluster(offset, bootSector, partitionStream, targetStream, ref remainingSize);
            clusters.Add(firstCluster);

            // When the whole file fits in the first cluster, its error is thrown directly rather
            // than wrapped.
            if(remainingSize == 0)
            {
                if(e != null)
                {
                    throw e;
                }
                return;
            }

            if (e != null)
            {
                exceptions.Add(e);
            }

            uint previousClusterIndex = firstCluster;
            while (remainingSize > 0)
            {
                var nextClusterIndex = GetNextClusterIndex(previousClusterIndex);
                if (nextClusterIndex == EndOfClusterChainMark)
                {
                    if(exceptions.Count > 0)
                    {
                        throw new AggregateException(exceptions);
                    }
                    break;
                }

                // For an unused entry a link of 0 stands for a broken chain, so the next free
                // cluster above the current one is taken instead, on the guess that the data was
                // stored contiguously in free space.
                if (!isUsed && nextClusterIndex == 0 && !TryGetNextFreeClusterIndex(previousClusterIndex, out nextClusterIndex))
                {
                    e = new Exception(Resources.UnableToDetermineEOF);
                    if (exceptions.Count == 0){
                        throw e;
                    }
                    exceptions.Add(e);
                    throw new AggregateException(exceptions);
                }

                previousClusterIndex = nextClusterIndex;
                // Stops quietly when the chain leaves the table or loops, unless earlier clusters
                // failed.
                if (previousClusterIndex >= Fat.Count || clusters.Contains(previousClusterIndex))
                {
                    if (exceptions.Count > 0)
                    {
                        throw new AggregateException(exceptions);
                    }
                    return;
                }

                offset = ((IBiosParameterBlock)this).GetOffset(previousClusterIndex);
                e = CopyCluster(offset, bootSector, partitionStream, targetStream, ref remainingSize);
                if (e != null)
                {
                    exceptions.Add(e);
                }
                clusters.Add(previousClusterIndex);
            }

            if(exceptions.Count > 0)
            {
                throw new AggregateException(exceptions);
            }
        }      

        IBiosParameterBlockForDiskScan IBiosParameterBlock.DuplicateForDiskScan()
        {
            return new ExBiosParameterBlockForDiskScan(this);
        }

        UInt16 IBiosParameterBlock.GetBackupBootSector()
        {
            return 12;
        }

        Int32 IBiosParameterBlock.GetBiosParameterBlockSize()
        {
            return 510;
        }

        UInt64 IBiosParameterBlock.GetFatOffsetInBytes()
        {
            // FatOffset counts sectors, so 2048 sectors at 512 bytes give a byte offset of
            // 1,048,576.
            return Convert.ToUInt64(FatOffset) * Convert.ToUInt64(BytesPerSector);
        }

        /// <summary>
        /// Heap clusters are numbered from 2. With ClusterHeapOffset 2048, 8 sectors per cluster
        /// and 512-byte sectors, cluster 5 is at (2048 + 3 × 8) × 512 = 1,060,864 bytes.
        /// </summary>
        UInt64 IBiosParameterBlock.GetOffset(UInt32 clusterIndex)
        {
            return (Convert.ToUInt64(ClusterHeapOffset) + Convert.ToUInt64(clusterIndex - 2) * Convert.ToUInt64(SectorsPerCluster)) * Convert.ToUInt64(BytesPerSector);
        }

        UInt32 IBiosParameterBlock.GetRootCluster()
        {
            return FirstClusterOfRootDirectory;
        }

        UInt64 IBiosParameterBlock.GetSectorCount()
        {
            return VolumeLength;
        }

        UInt32 IBiosParameterBlock.GetSectorsPerFAT()
        {
            return FatLength;
        }

        /// <summary>
        /// Entries 0 and 1 are the header values read by ReadFAT, so at least one real cluster
        /// entry must follow them.
        /// </summary>
        Boolean IBiosParameterBlock.IsFatValid()
        {
            return Fat.Count > 2;
        }

        /// <summary>
        /// Walks a directory's cluster chain, marking each cluster as processed for clusterOwner
        /// before reading it. The walk ends at the end-of-chain mark, at a zero link, or at a
        /// cluster already processed for this owner, which stops loops. The entries from all
        /// clusters are merged and then sorted and renamed by SortDirectoryEntries.
        /// </summary>
        IReadOnlyList<IDirectoryEntry> IBiosParameterBlock.ReadDirectoryEntries(IPartitionStream partitionStream, BootSector bootSector, IClusterOwner clusterOwner, uint clusterIndex, LoadingProgress processedClusters)
        {
            var directoryEntries = new Dictionary<string, List<IDirectoryEntry>>();
            while (true)
            {
                // An empty FAT also lands here, since any index is then out of range.
                if (clusterIndex >= Fat.Count)
                {
                    throw new FatException(Resources.InvalidFATClusterIndex);
                }
                processedClusters.AddProcessedCluster(clusterIndex, clusterOwner);

                var nextClusterIndex = ReadDirectoryEntries(partitionStream, directoryEntries, bootSector, clusterIndex);
                if (nextClusterIndex == EndOfClusterChainMark ||
                    nextClusterIndex == 0 ||
                    processedClusters.IsClusterProcessed(clusterOwner, nextClusterIndex))
                {
                    break;
                }
                clusterIndex = nextClusterIndex;
            }

            return SortDirectoryEntries(directoryEntries);
        }

        /// <summary>
        /// Reads from the stream's current position, so the caller must first seek to the first
        /// FAT. The table is left as it was when the size checks fail or no copy reads in full.
        /// </summary>
        void IBiosParameterBlock.ReadFAT(IPartitionStream partitionStream)
        {
            var fatSize = FatLength * Convert.ToUInt32(BytesPerSector);
            // The table must hold more than the two header entries.
            if (fatSize <= 8)
            {
                return;
            }

            // Four bytes per cluster plus the two 4-byte header entries; 1000 clusters need at
            // least 4008 bytes.
            var minimumFatSize = (Convert.ToUInt64(ClusterCount) << 2) + 4 + 4;
            if (fatSize < minimumFatSize)
            {
                return;
            }

            var buffer = new byte[fatSize];
            var fat = new List<UInt32>();
            // At most two copies are tried, and the loop stops at the first one that reads in
            // full.
            for (int i = 0; i < ((NumberOfFats > 2) ? 2 : NumberOfFats); i++)
            {
                if (fatSize > partitionStream.GetRemainderSize())
                {
                    return;
                }

                // When bit 0 of VolumeFlags is set, the first copy is skipped over so the second
                // copy is the one read.
                if ((VolumeFlags & 0x01) == 0x01 && i == 0)
                {
                    partitionStream.Seek(partitionStream.CurrentPosition + Convert.ToUInt64(fatSize));
                    continue;
                }

                var offset = partitionStream.CurrentPosition;
                try
                {
                    if (partitionStream.Read(buffer, 0, buffer.Length) != buffer.Length)
                    {
                        continue;
                    }

                    // One entry per 4 bytes: a 4096-byte table holds 1024 entries.
                    fat.Capacity = buffer.Length >> 2;
                    fat.Add(BitConverter.ToUInt32(buffer, 0));
                    // Entry 1 is taken as this volume's end-of-chain value, so chain ends are
                    // matched against what the disk holds.
                    var mark = BitConverter.ToUInt32(buffer, 4);
                    fat.Add(mark);
                    EndOfClusterChainMark = mark;
                    for (int f = 8; f < buffer.Length; f += 4)
                    {
                        fat.Add(BitConverter.ToUInt32(buffer, f));
                    }
                    break;
                }
                catch
                {
                    // After an exception, moves past this copy so the next attempt starts at the
                    // following one.
                    partitionStream.Seek(offset + Convert.ToUInt64(fatSize));
                }
            }
            Fat = fat;
        }

        IReadOnlyList<IDirectoryEntry> IBiosParameterBlock.ReadRootDirectoryEntries(IPartitionStream partitionStream, BootSector bootSector, LoadingProgress processedClusters)
        {
            return ((IBiosParameterBlock)this).ReadDirectoryEntries(partitionStream, bootSector, this, FirstClusterOfRootDirectory, processedClusters);
        }

        /// <summary>
        /// Accepts the block only when both the sector size and the FAT length are non-zero.
        /// </summary>
        Boolean IBiosParameterBlock.Validate()
        {
            if (BytesPerSector == 0)
            {
                return false;
            }
            if (((IBiosParameterBlock)this).GetSectorsPerFAT() == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs the same two checks as Validate but reports every failure, not just the first.
        /// </summary>
        Boolean IBiosParameterBlock.Validate(out List<String> errorMessages)
        {
            var result = true;
            errorMessages = new List<string>();

            if (BytesPerSector == 0)
            {
                errorMessages.Add(Resources.InvalidFATSectorSize);
                result = false;
            }
            if (((IBiosParameterBlock)this).GetSectorsPerFAT() == 0)
            {
                errorMessages.Add(Resources.InvalidSectorsPerFAT);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Marks every cluster a file occupies as processed for fileEntry and reports false when
        /// one is out of range or already taken. Entry sets flagged as not using the FAT are
        /// treated as contiguous; all others follow the FAT chain.
        /// </summary>
        Boolean IBiosParameterBlock.ValidateAllClusters(IDirectoryEntry fileEntry, LoadingProgress clusters)
        {
            if (fileEntry is EntrySet entrySet && !entrySet.UseFATChain)
            {
                var clusterSize = GetClusterSize();
                // Rounds up to whole clusters: 10000 bytes in 4096-byte clusters gives c = 3, and
                // a zero-length file gives 0 clusters and passes.
                var c = (fileEntry.FileSize + clusterSize - 1) / clusterSize;

                for (uint i = fileEntry.FirstCluster; i < fileEntry.FirstCluster + c; i++)
                {
                    // Each cluster may belong to only one entry; reuse or a position past the
                    // last cluster, ClusterCount + 1, marks the entry as invalid.
                    if (i >= ClusterCount + 2 || clusters.IsClusterProcessed(fileEntry, i))
                    {
                        return false;
                    }
                    clusters.AddProcessedCluster(i, fileEntry);
                }
                return true;
            }
            else
            {
                if (fileEntry.FirstCluster >= Fat.Count)
                {
                    return false;
                }
                if (clusters.IsClusterProcessed(fileEntry, fileEntry.FirstCluster))
                {
                    return false;
                }
                clusters.AddProcessedCluster(fileEntry.FirstCluster, fileEntry);

                uint nextClusterIndex = fileEntry.FirstCluster;
                while (true)
                {
                    nextClusterIndex = GetNextClusterIndex(nextClusterIndex);
                    if (nextClusterIndex == EndOfClusterChainMark)
                    {
                        return true;
                    }
                    // A zero link ends the chain, which is accepted only for an unused entry,
                    // whose links may already be cleared.
                    if(nextClusterIndex == 0)
                    {
                        return !fileEntry.IsUsed;
                    }
                    if (nextClusterIndex >= Fat.Count || clusters.IsClusterProcessed(fileEntry, nextClusterIndex))
                    {
                        return false;
                    }
                    clusters.AddProcessedCluster(nextClusterIndex, fileEntry);
                }
            }
        }

        /// <summary>
        /// Checks and marks only the first cluster of the entry, without following its chain.
        /// </summary>
        Boolean IBiosParameterBlock.ValidateCluster(IDirectoryEntry directoryEntry, LoadingProgress clusters)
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
        /// Checks the ASCII file system name at offset 3, a non-zero BytesPerSectorShift and a
        /// non-zero FatLength, reading the last two at the same positions the constructor uses,
        /// shifted by 0x40.
        /// </summary>
        public static bool ValidateBuffer(byte[] buffer, uint startIndex)
        {
            var systemName = Encoding.ASCII.GetString(buffer, (int)startIndex + 3, 8);
            if (systemName != "EXFAT   ")
            {
                return false;
            }

            if (buffer[startIndex + 0x40 + 44] == 0)
            {
                return false;
            }

            int fatLengthIndex = Convert.ToInt32(startIndex + 0x40 + 20);
            return BitConverter.ToUInt32(buffer, fatLengthIndex) != 0;
        }

        /// <summary>
        /// Builds an entry set and groups it under its long name, so later duplicates join the same
        /// list; the result is always true.
        /// </summary>
        private static bool AddDirectoryEntry(Dictionary<string, List<IDirectoryEntry>> directoryEntries, FileAndDirectoryEntry fileAndDirectoryEntry, IReadOnlyList<FileNameEntry> longFileNames, StreamExtensionEntry streamExtensionEntry)
        {
            IDirectoryEntry directoryEntry = new EntrySet(fileAndDirectoryEntry, longFileNames, streamExtensionEntry);
            if (!directoryEntries.TryGetValue(directoryEntry.LongName, out var entries))
            {
                entries = new() { directoryEntry };
                directoryEntries[directoryEntry.LongName] = entries;
            }
            else
            {
                entries.Add(directoryEntry);
            }

            return true;
        }

        /// <summary>
        /// Copies one cluster, or the final part of one, from offset into targetStream. Errors are
        /// returned instead of thrown so the caller can go on with the rest of the chain.
        /// remainingSize is reduced before the read, so a failed cluster still counts against the
        /// file size: 10000 bytes with 4096-byte clusters are read as 4096, 4096 and 1808.
        /// </summary>
        private Exception? CopyCluster(ulong offset, BootSector bootSector, IPartitionStream partitionStream, Stream targetStream, ref ulong remainingSize)
        {
            partitionStream.Seek(offset);

            try
            {
                byte[] buffer;
                // The cluster size comes from bootSector, not from this block's own fields.
                var clusterSize = bootSector.GetClusterSize();
                if (remainingSize > clusterSize)
                {
                    buffer = new byte[clusterSize];
                    remainingSize -= clusterSize;
                }
                else
                {
                    buffer = new byte[remainingSize];
                    remainingSize = 0;
                }

                if (partitionStream.Read(buffer, 0, buffer.Length) != buffer.Length)
                {
                    throw new Exception(Resources.FailedToReadCluster);
                }

                targetStream.Write(buffer, 0, buffer.Length);
                return null;
            }
            catch (Exception e)
            {
                return e;
            }
        }

        /// <summary>
        /// Flattens the name groups into one list. Groups holding at least one used, valid entry
        /// come first, and OrderBy keeps the original order among equals. Within a duplicated name,
        /// a used, valid entry wins, then the newest creation time. Only the first keeps its name;
        /// the others get a counter before the extension.
        /// </summary>
        private static IReadOnlyList<IDirectoryEntry> SortDirectoryEntries(Dictionary<string, List<IDirectoryEntry>> directoryEntries)
        {
            var entries = new List<IDirectoryEntry>(directoryEntries.Sum(e => e.Value.Count));

            // When both the system entries and a System Volume Information folder exist, that
            // folder's timestamps are copied onto the volume label entry, preferring used, valid
            // copies of each.
            if (directoryEntries.TryGetValue(string.Empty, out var basicEntries) &&
                directoryEntries.TryGetValue("System Volume Information", out var systemVolumeInformationEntries) &&
                basicEntries.Count > 0 && systemVolumeInformationEntries.Count > 0)
            {
                var volumeEntry = basicEntries.OrderBy(l => l.IsUsed && l.IsValid ? 0 : 1).OfType<VolumeLabelEntry>().FirstOrDefault();
                if(volumeEntry is not null)
                {
                    var sysVolInfoEntry = systemVolumeInformationEntries.OrderBy(l => l.IsUsed && l.IsValid ? 0 : 1).First() as EntrySet;
                    if (sysVolInfoEntry != null)
                    {
                        volumeEntry.SysVolInfoLastModTime = sysVolInfoEntry.FileAndDirectoryEntry.GetLastModifiedDateTime();
                        volumeEntry.SysVolInfoLastAccessTime = sysVolInfoEntry.FileAndDirectoryEntry.GetLastAccessDateTime();
                        volumeEntry.SysVolInfoCreateTime = sysVolInfoEntry.FileAndDirectoryEntry.GetCreateDateTime();
                    }
                }
            }

            foreach (var e in directoryEntries.OrderBy(e=>e.Value.Any(v => v.IsUsed && v.IsValid) ? 0 : 1))
            {
                if (e.Value.Count == 1)
                {
                    entries.Add(e.Value[0]);
                    continue;
                }
             
                // The empty key holds bitmap, up-case and label entries, which have no name to
                // clash, so all are kept unchanged.
                if (string.IsNullOrEmpty(e.Key))
                {
                    entries.AddRange(e.Value);
                    continue;
                }
          
                var n = 0;
                foreach (var v in e.Value.OrderBy(v => v.IsUsed && v.IsValid ? 0 : 1).ThenByDescending(v => v.GetCreateDateTime()))
                {
                    // n is already 1 when the second entry arrives and becomes 2, so "report.txt"
                    // turns into "report(2).txt", then "report(3).txt", and so on.
                    if (n++ == 0)
                    {
                        entries.Add(v); 
                        continue;
                    }

                    // Duplicates that are not entry sets can't be renamed and are left out of the
                    // result.
                    if (v is EntrySet entrySet)
                    {
                        var name = Path.GetFileNameWithoutExtension(v.Name);
                        var extension = Path.GetExtension(v.Name);
                        entrySet.Name = name + "(" + n.ToString() + ")" + extension;

                        name = Path.GetFileNameWithoutExtension(v.LongName);
                        extension = Path.GetExtension(v.LongName);
                        entrySet.LongName = name + "(" + n.ToString() + ")" + extension;
                        entries.Add(v);
                    }
                }
            }
            return entries;
        }

        /// <summary>
        /// Returns the raw FAT link for a cluster; callers check the index against Fat.Count first,
        /// since the list indexer throws on an out-of-range index.
        /// </summary>
        private uint GetNextClusterIndex(uint clusterIndex)
        {
            return Fat[Convert.ToInt32(clusterIndex)];
        }

        /// <summary>
        /// Decodes one directory cluster and returns the FAT link of the last cluster it read,
        /// which TryReadEntrySet may have moved on. An unreadable cluster yields no entries, but
        /// its link is still returned so the walk can go on.
        /// </summary>
        private uint ReadDirectoryEntries(IPartitionStream partitionStream, Dictionary<string, List<IDirectoryEntry>> directoryEntries, BootSector bootSector, uint clusterIndex)
        {
            var clusterBuffer = new byte[GetClusterSize()];
            partitionStream.Seek(((IBiosParameterBlock)this).GetOffset(clusterIndex));
            if (partitionStream.Read(clusterBuffer, 0, clusterBuffer.Length) != clusterBuffer.Length)
            {
                return GetNextClusterIndex(clusterIndex);
            }

            // Creates the empty-name group on first use so system entries from every cluster
            // gather in one list.
            if (!directoryEntries.TryGetValue(string.Empty, out var basicEntries))
            {
                basicEntries = new List<IDirectoryEntry>();
                directoryEntries.Add(string.Empty, basicEntries);
            }
            for (var offset = 0; offset < clusterBuffer.Length; offset += 32)
            {
                var buffer = new ReadOnlySpan<byte>(clusterBuffer, offset, clusterBuffer.Length - offset);
                // A type byte of 0 ends the directory, so the rest of the cluster is skipped.
                if (buffer[0] == 0)
                {
                    break;
                }

                // Setting the high bit makes entries with that bit cleared, which exFAT uses for
                // deleted entries, match the same cases, so deleted files are listed too.
                switch (buffer[0] | 0x80)
                {
                    case DirectoryEntry.DIR_ENTRY_BITMAP:
                        basicEntries.Add(new AllocationBitmapEntry(buffer));
                        continue;
                    case DirectoryEntry.DIR_ENTRY_UP_CASE_TABLE:
                        basicEntries.Add(new UpCaseTableEntry(buffer));
                        continue;
                    case DirectoryEntry.DIR_ENTRY_VOLUME_LABEL:
                        basicEntries.Add(new VolumeLabelEntry(buffer));
                        continue;
                    case DirectoryEntry.DIR_ENTRY_FILE_AND_DIRECTORY:
                        break;
                    default:
                        continue;
                }
    
                var fileAndDirectoryEntry = new FileAndDirectoryEntry(buffer);
                // Reads the secondary entries that follow a file entry. When it fails, the rest of
                // this cluster is given up and the walk goes on with the next link.
                if (TryReadEntrySet(partitionStream, bootSector, fileAndDirectoryEntry, ref clusterIndex, clusterBuffer, ref offset, out var entrySet))
                {
                    if (directoryEntries.TryGetValue(entrySet.LongName, out var entries))
                    {
                        entries.Add(entrySet);
                    }
                    else
                    {
                        directoryEntries.Add(entrySet.LongName, new() { entrySet });
                    }
                }
                else
                {
                    return GetNextClusterIndex(clusterIndex);
                }
            }
            return GetNextClusterIndex(clusterIndex);
        }

        private uint GetClusterSize()
        {
            return SectorsPerCluster * Convert.ToUInt32(BytesPerSector);
        }

        /// <summary>
        /// Reads the SecondaryCount entries that follow a file entry, 32 bytes apart. When the next
        /// offset passes the end of the cluster, it follows the FAT link, refills the same buffer
        /// and starts again at 0, updating clusterIndex and offset for the caller. Starting at
        /// offset 4064 in a 4096-byte cluster, three secondaries sit at 0, 32 and 64 of the next
        /// cluster, and offset is left on the last of them.
        /// </summary>
        private bool TryReadEntrySet(IPartitionStream partitionStream, BootSector bootSector, FileAndDirectoryEntry fileAndDirectoryEntry, ref uint clusterIndex, byte[] buffer, ref int offset, [MaybeNullWhen(false)] out EntrySet entrySet)
        {
            StreamExtensionEntry? streamExtensionEntry = null;
            var fileNames = new List<FileNameEntry>(fileAndDirectoryEntry.SecondaryCount);
            for (var n = 0; n < fileAndDirectoryEntry.SecondaryCount; n++)
            {
                offset += 32;
                if (offset >= buffer.Length)
                {
                    var nextClusterIndex = GetNextClusterIndex(clusterIndex);
                    if (nextClusterIndex >= Fat.Count)
                    {
                        entrySet = null;
                        return false;
                    }
                    clusterIndex = nextClusterIndex;
                    partitionStream.Seek(((IBiosParameterBlock)this).GetOffset(clusterIndex));
                    if (partitionStream.Read(buffer, 0, buffer.Length) != buffer.Length)
                    {
                        entrySet = null;
                        return false;
                    }
                    offset = 0;
                }

                var entryBuffer = new ReadOnlySpan<byte>(buffer, offset, buffer.Length - offset);
                // Only stream-extension and file-name entries are kept; other secondaries still
                // count toward SecondaryCount. When several stream extensions occur, the last one
                // is used.
                switch (entryBuffer[0] | 0x80)
                {
                    case DirectoryEntry.DIR_ENTRY_STREAM_EXTENSION:
                        streamExtensionEntry = new StreamExtensionEntry(entryBuffer);
                        break;
                    case DirectoryEntry.DIR_ENTRY_FILE_NAME:
                        fileNames.Add(new FileNameEntry(entryBuffer));
                        break;
                }
            }

            entrySet = new EntrySet(fileAndDirectoryEntry, fileNames, streamExtensionEntry);
            return true;
        }

        /// <summary>
        /// Scans upward from the cluster after clusterIndex for the first entry equal to
        /// FreeClusterMark; the search stops at the end of the table without wrapping around.
        /// </summary>
        private bool TryGetNextFreeClusterIndex(uint clusterIndex, out uint nextClusterIndex)
        {
            while (++clusterIndex < Fat.Count)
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

    /// <summary>
    /// Built from an existing block through the copy constructor, so it shares that block's loaded
    /// FAT and arrays.
    /// </summary>
    internal class ExBiosParameterBlockForDiskScan : ExBiosParameterBlock, IBiosParameterBlockForDiskScan
    {
        public ExBiosParameterBlockForDiskScan(ExBiosParameterBlock exBiosParameterBlock) :
            base(exBiosParameterBlock)
        {
        }
    }
}
