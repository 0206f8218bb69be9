/*
 * Parses and checks an NTFS partition boot sector, then uses its geometry to locate and read the
 * Master File Table. There are two ways in. ReadFrom parses the sector at a stream's current
 * position. TryGet scans a raw buffer: it runs the byte-level ValidateBuffer before building an
 * instance, then fills in zero sector or cluster sizes from defaults. Both set PartitionOffset,
 * which GetPartitionStream requires. CreateDeletedPartition turns MftStartLcn and the file record
 * size into a sector range and reads it with ReadMasterFileTable, falling back to the mirror at
 * Mft2StartLcn if the first read fails.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using WinFileSearch.Interfaces;
using WinFileSearch.Models;
using WinFileSearch.Properties;
namespace WinFileSearch.NTFS
{
    internal class PartitionBootSector
    {
        public const ushort EOS_MARKER = 0xAA55; // End of boot sector marker
        public const string OEM_ID_NTFS = "NTFS    ";
        public const string OEM_ID_WINNT = "WINNT   ";
        /// <summary>
        /// Smallest buffer the constructor accepts: the fixed fields end at offset 80, and the
        /// two-byte signature is read from the buffer's end.
        /// </summary>
        public const ushort MIN_SECTOR_SIZE = 82;
        /// <summary>
        /// Both validators compare the raw eight OEM bytes against this set by exact match, so
        /// trailing spaces must be present.
        /// </summary>
        public static readonly HashSet<string> COMMON_NTFS_OEM_IDS =
        [
            OEM_ID_NTFS, OEM_ID_WINNT
        ];
        /// <summary>Contains maximum partition length and the corresponding cluster size as per MS documentation.</summary>
        public static readonly IReadOnlyDictionary<ulong, int> DefaultClusterSizes =
            new SortedList<ulong, int>()
            {
                {  512L * 1024 * 1024, 4096 }, // 512MB
                {    1L * 1024 * 1024 * 1024, 4096 }, // 1GB
                {    2L * 1024 * 1024 * 1024, 4096 }, // 2GB
                {    2L * 1024 * 1024 * 1024 * 1024, 4096 }, // 2TB
                {   16L * 1024 * 1024 * 1024 * 1024, 4096 }, // 16TB
                {   32L * 1024 * 1024 * 1024 * 1024, 4096 * 2 }, // 32TB
                {   64L * 1024 * 1024 * 1024 * 1024, 4096 * 4 }, // 64TB
                {  128L * 1024 * 1024 * 1024 * 1024, 4096 * 8 }, // 128TB
                {  256L * 1024 * 1024 * 1024 * 1024, 4096 * 16 }, // 256TB
            };
        public byte[] Jump { get; private set; }
        public string OemId { get; private set;}
        /// <summary>
        /// Has a public setter because TryGet replaces a zero value with the sector size the buffer
        /// was scanned with.
        /// </summary>
        public ushort BytesPerSector { get; set; }
        public byte SectorsPerCluster { get; set; }
        /// <summary>
        /// Cluster size in bytes. For example, 512 bytes per sector times 8 sectors per cluster
        /// gives 4096.
        /// </summary>
        public uint GetClusterSize() => Convert.ToUInt32(this.BytesPerSector) * Convert.ToUInt32(this.SectorsPerCluster);
        public ushort BootSectors { get; private set; }
        public byte Mbz1 { get; private set; } // Unused
        public ushort Mbz2 { get; private set; } // Unused
        public ushort Reserved1 { get; private set; } // Unused
        public byte MediaType { get; private set; }
        public ushort Mbz3 { get; private set; } // Unused
        public ushort SectorsPerTrack { get; private set; }
        public ushort NumberOfHeads { get; private set; }
        public uint NumberOfSectorsInMBRBeforeBootRecord { get; private set; } // Unused
        public uint[] Reserved2 { get; private set; }
        public ulong TotalSectors { get; private set; }
        /// <summary>
        /// This is a cluster number. CreateDeletedPartition multiplies it by SectorsPerCluster to
        /// get a starting sector.
        /// </summary>
        public ulong MftStartLcn { get; private set; }
        public ulong Mft2StartLcn { get; private set; }
        /// <summary>
        /// Read as a 32-bit value. Values below 128 count clusters; larger values encode a
        /// power-of-two byte size, decoded in GetFileRecordSize.
        /// </summary>
        public int ClustersPerFileRecord { get; private set; }
        public int ClustersPerIndexBlock { get; private set; }
        public ulong VolumeSerialNumber { get; private set; }
        public byte[] Code { get; private set; }
        public ushort BootSignature { get; private set; }
        /// <summary>
        /// Byte offset of the partition on the device. It stays null until ReadFrom or TryGet sets
        /// it, and GetPartitionStream depends on it.
        /// </summary>
        public ulong? PartitionOffset { get; set; }
        /// <summary>
        /// A value of 128 or more is taken as 256 minus a base-two exponent of the size in bytes,
        /// so 246 gives 1 &lt;&lt; 10 = 1024. A smaller value multiplies the cluster size, so 1
        /// with 4096-byte clusters gives 4096.
        /// </summary>
        public uint GetIndexRecordSize()
        {
            var clusterSize = this.GetClusterSize();
            return Convert.ToUInt32(this.ClustersPerIndexBlock < 128
                ? this.ClustersPerIndexBlock * clusterSize : 1 << (256 - this.ClustersPerIndexBlock));
        }
        /// <summary>
        /// Uses the same encoding as GetIndexRecordSize, applied to ClustersPerFileRecord. For
        /// example, 246 gives 1024 bytes, which CreateDeletedPartition divides by BytesPerSector to
        /// get the sector count.
        /// </summary>
        public uint GetFileRecordSize()
        {
            var clusterSize = this.GetClusterSize();
            return Convert.ToUInt32(this.ClustersPerFileRecord < 128
                ? this.ClustersPerFileRecord * clusterSize : 1L << (256 - this.ClustersPerFileRecord));
        }
        /// <summary>
        /// Copies each field from its fixed offset in host byte order, with no checking. Validate
        /// or ValidateBuffer decide whether the result is NTFS. Throws ArgumentException when the
        /// buffer is shorter than 82 bytes.
        /// </summary>
        public PartitionBootSector(ReadOnlySpan<byte> buffer)
        {
            if (buffer.Length < MIN_SECTOR_SIZE) throw new ArgumentException(Resources.SectorSizeTooSmall);

            this.Jump = buffer[0..3].ToArray();
            this.OemId = Encoding.ASCII.GetString(buffer[3..11]);
            this.BytesPerSector = BitConverter.ToUInt16(buffer[11..13]);
            this.SectorsPerCluster = buffer[13];
            this.BootSectors = BitConverter.ToUInt16(buffer[14..16]);
            this.Mbz1 = buffer[16];
            this.Mbz2 = BitConverter.ToUInt16(buffer[17..19]);
            this.Reserved1 = BitConverter.ToUInt16(buffer[19..21]);
            this.MediaType = buffer[21];
            this.Mbz3 = BitConverter.ToUInt16(buffer[22..24]);
            this.SectorsPerTrack = BitConverter.ToUInt16(buffer[24..26]);
            this.NumberOfHeads = BitConverter.ToUInt16(buffer[26..28]);
            this.NumberOfSectorsInMBRBeforeBootRecord = BitConverter.ToUInt32(buffer[28..32]);
            this.Reserved2 = new[]{ BitConverter.ToUInt32(buffer[32..36]), BitConverter.ToUInt32(buffer[36..40]) };
            this.TotalSectors = BitConverter.ToUInt64(buffer[40..48]);
            this.MftStartLcn = BitConverter.ToUInt64(buffer[48..56]);
            this.Mft2StartLcn = BitConverter.ToUInt64(buffer[56..64]);
            this.ClustersPerFileRecord = BitConverter.ToInt32(buffer[64..68]);
            this.ClustersPerIndexBlock = BitConverter.ToInt32(buffer[68..72]);
            this.VolumeSerialNumber = BitConverter.ToUInt64(buffer[72..80]);
            // Takes whatever lies between the fixed fields and the final two bytes, so its length
            // follows the buffer length. An 82-byte buffer leaves it empty.
            this.Code = buffer.Length == 82 ? [] : buffer[80..^2].ToArray();
            // Read from the buffer's last two bytes rather than a fixed offset, so the span must
            // be exactly one sector for this to hit the end-of-sector marker.
            this.BootSignature = BitConverter.ToUInt16(buffer[^2..]);
        }
        /// <summary>
        /// Both MFT reads use the file record size in sectors, for example 1024 / 512 = 2, so only
        /// that span is read. Any exception from the primary read moves on to the mirror. If the
        /// mirror read also fails, the stream is left at the mirror's byte offset and the result
        /// carries no MFT.
        /// </summary>
        public DeletedNtfsPartitionInfo CreateDeletedPartition(IPartitionStream partitionStream, DiskInfo diskInfo)
        {
            ulong mftStartSector = this.MftStartLcn * this.SectorsPerCluster;
            uint mftSectorCount = this.GetFileRecordSize() / this.BytesPerSector;
            try
            {
                // Try to gather information from the Master File Table (MFT) stored at MftStartLcn.
                var mft = this.ReadMasterFileTable(partitionStream, mftStartSector, mftSectorCount);
                return new DeletedNtfsPartitionInfo(diskInfo, this, mft);
            }
            catch
            {
                // Then Try the 2nd copy.
                ulong mft2StartSector = this.Mft2StartLcn * this.SectorsPerCluster;
                try
                {
                    var mft2 = this.ReadMasterFileTable(partitionStream, mft2StartSector, mftSectorCount);
                    return new DeletedNtfsPartitionInfo(diskInfo, this, mft2);
                }
                catch
                {
                    // No Master File Table available
                    partitionStream.Seek(mft2StartSector * this.BytesPerSector);
                    return new DeletedNtfsPartitionInfo(diskInfo, this, mft: null);
                }
            }
        }
        /// <summary>
        /// Walks the keys in ascending order and picks the first limit strictly above length. A 3
        /// TB partition matches the 16 TB entry, giving 4096 / 512 = 8 sectors. Lengths of 256 TB
        /// or more use the last entry, giving 65536 / 512 = 128. Convert.ToByte throws
        /// OverflowException if the quotient exceeds 255.
        /// </summary>
        internal static byte GetDefaultSectorsPerCluster(ulong length, ushort bytesPerSector)
        {
            foreach (var item in DefaultClusterSizes)
            {
                if (item.Key > length)
                {
                    return Convert.ToByte(item.Value / bytesPerSector);
                }
            }

            return Convert.ToByte(DefaultClusterSizes.Last().Value / bytesPerSector);
        }
        /// <summary>
        /// PartitionOffset must be set, because .Value throws InvalidOperationException when it is
        /// null.
        /// </summary>
        internal IPartitionStream GetPartitionStream(DeviceStream deviceStream)
            => new DeviceStreamSegment(deviceStream, this.PartitionOffset!.Value, null);
        /// <summary>
        /// Reads one sector from the stream's current position and returns null on a short read. No
        /// validation is done here, so callers must check Validate themselves.
        /// </summary>
        public static PartitionBootSector? ReadFrom(IPartitionStream partitionStream)
        {
            var buffer = new byte[partitionStream.BytesPerSector];
            if (partitionStream.Read(buffer, 0, buffer.Length) != buffer.Length) return null;

            var sectorSpan = new ReadOnlySpan<byte>(buffer);

            return new PartitionBootSector(sectorSpan) { PartitionOffset = partitionStream.PartitionOffset };
        }
        /// <summary>
        /// The byte offset and length are cluster counts times the cluster size; for example, LCN 4
        /// with 4096-byte clusters starts at byte 16384. Returns true only when the whole span was
        /// read into bytes at byteOffset.
        /// </summary>
        internal bool ReadClusters(IPartitionStream partitionStream, ulong lcn, ulong count, byte[] bytes, int byteOffset)
        {
            var clusterSize = this.GetClusterSize();
            var byteStart = lcn * clusterSize;
            var byteCount = count * clusterSize;
            partitionStream.Seek(byteStart);
            return partitionStream.Read(bytes, byteOffset, (int)byteCount) == (int)byteCount;
        }
        /// <summary>
        /// Accepts 1 to 65536 sectors and throws MasterFileTableException otherwise. The start
        /// sector times BytesPerSector gives the byte position to seek to.
        /// </summary>
        internal MasterFileTable? ReadMasterFileTable(IPartitionStream partitionStream, ulong mftStartSector, ulong sectorCount)
        {
            ulong maxSectorCount = 65536;
            if (sectorCount > maxSectorCount)
                throw new MasterFileTableException(Resources.FileRecordSizeTooLarge);

            if (sectorCount <= 0)
                throw new MasterFileTableException(Resources.FileRecordSizeTooSmall);

            byte[] buffer = new byte[sectorCount * this.BytesPerSector];

            partitionStream.Seek(mftStartSector * this.BytesPerSector);

            // A short read throws, so CreateDeletedPartition goes on to the mirror.
            if (partitionStream.Read(buffer, 0, buffer.Length) != buffer.Length)
                throw new MasterFileTableException(Resources.MissingMFT);

            return new MasterFileTable(buffer, this);
        }
        /// <summary>
        /// Used while scanning a buffer of raw sectors. The byte-level check runs first, then
        /// parsing, then Validate. PartitionOffset is the buffer's stream position plus the
        /// sector's offset within it. An ArgumentException from the constructor counts as no match.
        /// </summary>
        internal static bool TryGet(byte[] sectorsBuffer, uint sectorOffset, uint bytesPerSector, ulong streamPosition, ulong streamLength, [NotNullWhen(true)] out PartitionBootSector? bootSector)
        {
            if (ValidateBuffer(sectorsBuffer, sectorOffset, bytesPerSector))
            {
                var bootHeaderBuffer = new ReadOnlySpan<byte>(array: sectorsBuffer, (int)sectorOffset, (int)bytesPerSector);

                try
                {
                    var bs = new PartitionBootSector(bootHeaderBuffer) { PartitionOffset = streamPosition + sectorOffset };

                    // Check additional validation constraints specific to NTFS format
                    if (bs.Validate())
                    {
                        // Because the field is unsigned, this only catches zero; in that case the
                        // scan's sector size is used instead.
                        if (bs.BytesPerSector <= 0)
                            bs.BytesPerSector = Convert.ToUInt16(bytesPerSector);

                        // A zero cluster factor falls back to the default for a partition as long
                        // as the whole scanned stream.
                        if (bs.SectorsPerCluster <= 0)
                            bs.SectorsPerCluster = GetDefaultSectorsPerCluster(length: streamLength, bs.BytesPerSector);

                        bootSector = bs;
                        return true;
                    }
                }
                catch (ArgumentException)
                { }
            }

            bootSector = null;
            return false;
        }
        /// <summary>
        /// Stops at the first failing check. The checks are the same as ValidateBuffer's, so an
        /// instance built from a buffer that passed there also passes here.
        /// </summary>
        public bool Validate()
        {
            if (this.BootSignature != PartitionBootSector.EOS_MARKER)
                return false;

            if (!COMMON_NTFS_OEM_IDS.Contains(this.OemId))
                return false;

            if (this.ClustersPerFileRecord == 0)
                return false;

            if (this.ClustersPerIndexBlock == 0)
                return false;

            return true;
        }
        /// <summary>
        /// Runs the same four checks as Validate but does not stop early, so errorMessages lists
        /// every failure. The list is empty exactly when the result is true.
        /// </summary>
        public bool Validate(out List<string> errorMessages)
        {
            bool valid = true;
            errorMessages = new List<string>();

            if (this.BootSignature != PartitionBootSector.EOS_MARKER)
            {
                errorMessages.Add(Resources.InvalidEndOfBootSectorMark);
                valid = false;
            }

            if (!COMMON_NTFS_OEM_IDS.Contains(this.OemId))
            {
                errorMessages.Add(Resources.InvalidNTFSMark);
                valid = false;
            }

            if (this.ClustersPerFileRecord == 0)
            {
                errorMessages.Add(Resources.InvalidNTFSClustersPerFileRecord);
                valid = false;
            }

            if (this.ClustersPerIndexBlock == 0)
            {
                errorMessages.Add(Resources.InvalidNTFSClustersPerIndexBuffer);
                valid = false;
            }

            return valid;
        }
        /// <summary>
        /// Checks the raw bytes at the same offsets the constructor uses, without building an
        /// instance. It tests the signature in the sector's last two bytes, then the OEM ID at byte
        /// 3, then two 32-bit values.
        /// </summary>
        public static bool ValidateBuffer(byte[] buffer, uint startIndex, uint sectorSize)
        {
            uint offset = startIndex;

            // Check that the buffer is large enough
            if (buffer.Length < (offset + sectorSize)) { return false; }

            // Last two bytes should always be 0xAA55
            offset += sectorSize - 2;
            if (BitConverter.ToUInt16(buffer, (int)offset) != PartitionBootSector.EOS_MARKER)
            { return false; }

            // NTFS OEM ID (partitions created on Windows usually have extra whitespace at end of this)
            offset = startIndex + 3;
            string oemId = Encoding.ASCII.GetString(buffer, (int)offset, 8);
            if (!COMMON_NTFS_OEM_IDS.Contains(oemId))
            { return false; }

            // Clusters per file record
            offset += 61;

            // The offset is now startIndex + 64, where the constructor reads
            // ClustersPerFileRecord.
            if (BitConverter.ToInt32(buffer, (int)offset) == 0) { return false; }

            // Clusters per index block
            offset += 4;
            // The offset is now startIndex + 68, where the constructor reads
            // ClustersPerIndexBlock.
            if (BitConverter.ToInt32(buffer, (int)offset) == 0)
            { return false; }

            return true;
        }
    }
}
