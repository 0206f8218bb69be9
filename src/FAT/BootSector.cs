using System.Text;
using System.Diagnostics.CodeAnalysis;

using WinFileSearch.Interfaces;
using WinFileSearch.Models;
using WinFileSearch.NTFS;
using WinFileSearch.Properties;
using WinFileSearch.Requests;

namespace WinFileSearch.FAT
{
    /// <summary>
    /// Represents the boot sector of a FAT partition
    /// </summary>
    internal class BootSector
    {
        public const string OEM_ID_FAT = "FAT     ";
        public const string OEM_ID_MSDOS50 = "MSDOS5.0";
        public const string OEM_ID_MSDOS = "MSDOS   ";
        public const string OEM_ID_WINDOWS = "WINDOWS ";
        public const string OEM_ID_EXFAT = "EXFAT   ";

        // End of sector mark, bytes 0x55 0xAA read as a little endian value
        private const ushort END_MARK = 0xAA55;

        /// <summary>
        /// Could found from some FAT that oemId can be 8 characters length
        /// </summary>
        public static readonly HashSet<string> COMMON_FAT_OEM_IDS = new HashSet<string>() { OEM_ID_FAT, OEM_ID_MSDOS50, OEM_ID_WINDOWS, OEM_ID_MSDOS, OEM_ID_WINDOWS };

        /// <summary>
        /// Jump instruction to boot code
        /// </summary>
        public byte[] Jump { get; private set; }

        /// <summary>
        /// OEM ID
        /// </summary>
        public string OemId { get; private set; }

        /// <summary>
        /// BIOS Parameter Block
        /// </summary>
        public IBiosParameterBlock BiosParameterBlock { get; set; }

        /// <summary>
        /// End of sector mark, bytes 0x55 0xAA
        /// </summary>
        public ushort BootSignature { get; private set; }

        /// <summary>
        /// Boot code
        /// </summary>
        public byte[] Code { get; private set; }

        /// <summary>
        /// The offset of the partition in stream.
        /// </summary>
        public ulong? PartitionOffset { get; set; }

        public bool IsFromBackup { get; init; }

        /// <summary>
        /// Create the boot sector
        /// </summary>
        /// <param name="buffer">Exactly one sector boot sector buffer</param>
        public BootSector(ReadOnlySpan<byte> buffer) : this(false, buffer)
        {

        }

        /// <summary>
        /// Builds the boot sector from one sector. Every offset read below is relative to the start
        /// of the buffer, so it must begin at the first byte of the sector.
        /// </summary>
        public BootSector(bool isFromBackup, ReadOnlySpan<byte> buffer)
        {
            IsFromBackup = isFromBackup;

            // Jump is only three bytes, it is not like Partition Boot Sector.
            var jumpSlice = buffer[..3];
            Jump = jumpSlice.ToArray();

            // Text of software that formated the drive
            OemId = Encoding.ASCII.GetString(buffer.Slice(3, 8));

            // The OEM ID is compared as all 8 bytes, so the trailing spaces in the constants are
            // part of the match.
            if (OemId == OEM_ID_EXFAT)
            {
                // The exFAT parameter block is parsed from byte 64 of the sector to the end, and
                // the boot code is taken from that block.
                var exFatBPB = new ExBiosParameterBlock(buffer[64..]);

                Code = exFatBPB.BootCode;
                // For exFAT the signature is read at fixed offset 510, so it is right only for the
                // first 512-byte layout whatever the buffer length.
                BootSignature = BitConverter.ToUInt16(buffer.Slice(510, 2));
                BiosParameterBlock = exFatBPB;
            }
            else
            {
                // The 16-bit field at offset 22 picks the layout: zero selects the FAT32 block and
                // any other value selects the FAT12/16 block.
                if (BitConverter.ToUInt16(buffer.Slice(22, 2)) == 0)
                    BiosParameterBlock = new BiosParameterBlock32(buffer.Slice(11));
                else
                    BiosParameterBlock = new BiosParameterBlock(buffer.Slice(11));

                // The boot code starts after the 11-byte jump and OEM ID plus the parameter block.
                // For example, a 90-byte span with a 512-byte sector leaves 422 bytes of code,
                // signature included.
                var codeOffset = 11 + BiosParameterBlock.GetBiosParameterBlockSize();

                // When the parameter block fills the whole buffer the code is empty rather than a
                // zero-length slice.
                if (buffer.Length != codeOffset)
                {
                    Code = buffer[codeOffset..].ToArray();
                }
                else
                {
                    Code = Array.Empty<byte>();
                }

                // The signature is read from the last two bytes of the buffer, so a sector larger
                // than 512 bytes is checked at its own end.
                BootSignature = BitConverter.ToUInt16(buffer.Slice(buffer.Length - 2, 2));
            }
        }

        /// <summary>
        /// Reads the FAT and the root directory of a partition found by scanning. Any failure still
        /// yields a partition entry, only without root entries.
        /// </summary>
        public DeletedFatPartitionInfo CreateDeletedPartition(IPartitionStream partitionStream, DiskInfo diskInfo)
        {
            var fatOffset = BiosParameterBlock.GetFatOffsetInBytes();

            try
            {
                var loadingProgress = new LoadingProgressForDiskScan(
                    GetClusterCount(),
                    GetValidRootClusters(),
                    BiosParameterBlock.GetSectorCount() * Convert.ToUInt64(BiosParameterBlock.BytesPerSector),
                    Convert.ToUInt64(PartitionOffset),
                    Convert.ToUInt64(diskInfo.Size));

                // ReadFAT expects the stream to be positioned at the first FAT.
                partitionStream.Seek(fatOffset);

                BiosParameterBlock.ReadFAT(partitionStream);

                var rootEntries = BiosParameterBlock.ReadRootDirectoryEntries(partitionStream, this, loadingProgress);

                return new DeletedFatPartitionInfo(diskInfo, this, rootEntries);
            }
            catch
            {
                // The stream is put back at the FAT offset so later readers start from a known
                // position even after a partial read.
                partitionStream.Seek(fatOffset);
                return new DeletedFatPartitionInfo(diskInfo, this, null);
            }
        }

        /// <summary>
        /// The root directory's first cluster, owned by the parameter block.
        /// </summary>
        public Dictionary<uint, IClusterOwner> GetValidRootClusters()
        {
            var validRootClusters = new Dictionary<uint, IClusterOwner>();

            var rootCluster = BiosParameterBlock.GetRootCluster();
            // Clusters 0 and 1 are never data clusters, so only a root cluster above 1 is
            // recorded as owned by the parameter block.
            if (rootCluster > 1)
                validRootClusters.Add(rootCluster, (IClusterOwner)BiosParameterBlock);

            return validRootClusters;
        }

        /// <summary>
        /// Integer division drops any partial cluster. For example, 1,000,000 sectors at 8 sectors
        /// per cluster gives 125,000 clusters. A SectorsPerCluster of zero would throw here, which
        /// TryGet guards against.
        /// </summary>
        public ulong GetClusterCount()
        {
            return BiosParameterBlock.GetSectorCount() / BiosParameterBlock.SectorsPerCluster;
        }

        /// <summary>
        /// Cluster size in bytes. For example, 512 bytes per sector times 8 sectors per cluster
        /// gives 4096.
        /// </summary>
        public uint GetClusterSize()
        {
            return Convert.ToUInt32(BiosParameterBlock.BytesPerSector) * BiosParameterBlock.SectorsPerCluster;
        }

        /// <summary>
        /// Total bytes of all FAT copies. For example, 100 sectors times 2 FATs times 512 bytes
        /// gives 102,400.
        /// </summary>
        public uint GetFatSizeInBytes()
        {
            var sectorsPerFat = BiosParameterBlock.GetSectorsPerFAT();
            ushort numberOfFats = BiosParameterBlock.NumberOfFats;
            ushort bytesPerSector = BiosParameterBlock.BytesPerSector;

            return  sectorsPerFat  * numberOfFats * bytesPerSector;
        }

        internal IPartitionStream GetPartitionStream(DeviceStream deviceStream)
        {
            // A size smaller than one sector is treated as unknown and passed on as null.
            ulong? size = BiosParameterBlock.GetSectorCount() * Convert.ToUInt64(BiosParameterBlock.BytesPerSector);
            if (size < BiosParameterBlock.BytesPerSector)
                size = null;

            // PartitionOffset must be set before this is called, otherwise Value throws.
            return new DeviceStreamSegment(deviceStream, PartitionOffset!.Value, size);
        }

        /// <summary>
        /// Reads one sector at the current stream position. A short read returns null, and
        /// otherwise the position before the read becomes the partition offset.
        /// </summary>
        public static BootSector? ReadFrom(DeviceStream deviceStream)
        {
            var boot = new byte[deviceStream.BytesPerSector];
            ulong positionBefore = deviceStream.CurrentPosition;
            if (deviceStream.Read(boot, 0, boot.Length) != boot.Length)
                return null;

            return new BootSector(boot) { PartitionOffset = positionBefore };
        }

        /// <summary>
        /// Given the buffer that has length equals multiples of 512, an attempt will be made to
        /// create the boot sector.  
        /// </summary>
        /// <param name="sectorsBuffer">Buffer that must have length equals multiples of 512</param>
        /// <param name="sectorOffset">Offset to start reading in bytes</param>
        /// <param name="bytesPerSector">Bytes per sector</param>
        /// <param name="streamPosition">Position of buffer in actual device. This value will be assigned to PartitionOffset</param>
        /// <param name="streamLength">Length of actual device in bytes.</param>
        /// <param name="bootSector">Out parameter for assigning boot sector if successful, null if otherwise</param>
        /// <returns>True if boot sector is created, otherwise false</returns>
        internal static bool TryGet(byte[] sectorsBuffer, uint sectorOffset, uint bytesPerSector, ulong streamPosition, ulong streamLength, [MaybeNullWhen(false)] out BootSector bootSector)
        {
            // Make sure the buffer is appropriately large
            if (BootSector.ValidateBuffer(sectorsBuffer, sectorOffset, bytesPerSector))
            {
                // ValidateBuffer has already confirmed that the full sector fits within the buffer
                // from sectorOffset.
                ReadOnlySpan<byte> bootBuffer = new(sectorsBuffer, (int)sectorOffset, (int)bytesPerSector);

                try
                {
                    // The partition offset is the buffer's device position plus the offset of the
                    // sector inside the buffer.
                    var bs = new BootSector(bootBuffer) { PartitionOffset = streamPosition + sectorOffset };

                    if (bs.Validate())
                    {
                        // A zero bytes-per-sector field is replaced with the device sector size so
                        // that later size arithmetic is not zero.
                        if (bs.BiosParameterBlock.BytesPerSector == 0)
                            bs.BiosParameterBlock.BytesPerSector = Convert.ToUInt16(bytesPerSector);
                        
                        // A zero sectors-per-cluster value is rejected because cluster counts
                        // divide by it.
                        if (bs.BiosParameterBlock.SectorsPerCluster != 0)
                        {
                            bootSector = bs;
                            return true;
                        }
                    }
                }
                catch (ArgumentException) { }
            }

            bootSector = null;
            return false;
        }

        /// <summary>
        /// Determines whether this is a FAT boot sector: the OEM ID must not be a known NTFS one,
        /// the end of sector mark must be present and the BIOS parameter block must be valid.  
        /// </summary>
        /// <returns>True if the boot sector is valid, otherwise false</returns>
        public bool Validate()
        {
            var validPbs = true;

            // A known NTFS OEM ID rejects the sector immediately, before the other checks.
            if (PartitionBootSector.COMMON_NTFS_OEM_IDS.Contains(OemId))//Not FAT
                return false;

            if (BootSignature != BootSector.END_MARK)
                validPbs = false;

            if (!BiosParameterBlock.Validate())
                validPbs = false;

            return validPbs;
        }

        /// <summary>
        /// Determines whether this is a FAT boot sector: the OEM ID must not be a known NTFS one,
        /// the end of sector mark must be present and the BIOS parameter block must be valid.  
        /// </summary>
        /// <returns>True if the boot sector is valid, otherwise false</returns>
        public bool Validate(out List<string> errorMessages)
        {
            // Unlike Validate(), every check runs so that all error messages are collected.
            var validPbs = BiosParameterBlock.Validate(out errorMessages);

            if (PartitionBootSector.COMMON_NTFS_OEM_IDS.Contains(OemId))
            {
                errorMessages.Add(Resources.OemIDIsForNTFS);
                validPbs = false;
            }

            if (BootSignature != BootSector.END_MARK)
            {
                errorMessages.Add(Resources.InvalidEndOfBootSectorMark);
                validPbs = false;
            }

            return validPbs;
        }

        /// <summary>
        /// Cheap pre-check on the raw buffer before a BootSector is built. The end mark is taken
        /// from the last two bytes of the sector window.
        /// </summary>
        public static bool ValidateBuffer(byte[] buffer, uint startIndex, uint sectorSize)
        {
            uint endIndex = startIndex + sectorSize;

            if (buffer.Length < endIndex)
                return false;

            if (BitConverter.ToUInt16(buffer, Convert.ToInt32(endIndex) - 2) != END_MARK)
                return false;

            if (!BiosParameterBlockBase.ValidateBuffer(buffer, startIndex))
                return false;

            return true;
        }
    }

    /// <summary>
    /// Carries the validation errors for a boot sector and whether it was the backup copy.
    /// </summary>
    internal class BootSectorException : Exception
    {
        public bool IsBackupSector { get; private set; }

        public IReadOnlyList<string> Errors { get; private set; }

        public BootSectorException(bool isBackupSector, IReadOnlyList<string> errors) : base(Properties.Resources.InvalidBootSector)
        {
            IsBackupSector = isBackupSector;
            Errors = errors;
        }
        public BootSectorException(bool isBackupSector, string error) : base(error)
        {
            IsBackupSector = isBackupSector;
            // The single error is the exception message, so Errors is left empty.
            Errors = new List<string>();
        }
    }
}
