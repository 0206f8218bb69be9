/*
 * Holds the parameter block fields shared by the FAT layouts, plus helpers the layouts share:
 * copying one cluster to a stream, grouping raw directory entries by long name, and ordering those
 * groups so duplicates get distinct names. Subclasses supply table reading and chain walking
 * through the abstract members. The block also serves as the IClusterOwner of the root directory:
 * it is always reported as used, and its validity comes from IsFatValid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WinFileSearch.Interfaces;
using WinFileSearch.Properties;

namespace WinFileSearch.FAT
{
    internal abstract class BiosParameterBlockBase : IBiosParameterBlock, IClusterOwner
    {
        public ushort BytesPerSector { get; set; }
        public uint SectorsPerCluster { get; set; }
        public ushort ReservedSectors { get; private set; }
        public byte NumberOfFats { get; private set; }
        public ushort RootEntries { get; private set; }
        protected ushort SmallSectors { get; private set; }
        public byte MediaType { get; private set; }
        protected ushort SectorsPerFat { get; private set; }
        public ushort SectorsPerTrack { get; private set; }
        public ushort NumberOfHeads { get; private set; }
        public uint HiddenSectors { get; private set; }

        public const int MAX_FAT_COPY_COUNT = 8;
        /// <summary>
        /// The parameter block begins 11 bytes into the boot sector. Spans passed to the
        /// constructors start there, so their offset 0 is boot-sector byte 11.
        /// </summary>
        public const int BIOSPARAMETERBLOCK_OFFSET = 11;

        bool IClusterOwner.IsUsed => true;

        bool IClusterOwner.IsValid
        {
            get => IsFatValid();
            // Validity can only be read; setting it throws.
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// The root directory records no access time, so the largest DateTime value is returned.
        /// </summary>
        DateTime IClusterOwner.GetLastAccessDateTime()
        {
            return DateTime.MaxValue;
        }

        public BiosParameterBlockBase(BiosParameterBlockBase biosParameterBlock)
        {
            BytesPerSector = biosParameterBlock.BytesPerSector;
            SectorsPerCluster = biosParameterBlock.SectorsPerCluster;
            ReservedSectors = biosParameterBlock.ReservedSectors;
            NumberOfFats = biosParameterBlock.NumberOfFats;
            RootEntries = biosParameterBlock.RootEntries;
            SmallSectors = biosParameterBlock.SmallSectors;
            MediaType = biosParameterBlock.MediaType;
            SectorsPerFat = biosParameterBlock.SectorsPerFat;
            SectorsPerTrack = biosParameterBlock.SectorsPerTrack;
            NumberOfHeads = biosParameterBlock.NumberOfHeads;
            HiddenSectors = biosParameterBlock.HiddenSectors;
        }

        /// <summary>
        /// Fields are read at fixed offsets from the block start, for example bytes per sector at 0
        /// to 1, one byte of sectors per cluster at 2, and hidden sectors at 17 to 20.
        /// </summary>
        public BiosParameterBlockBase(ReadOnlySpan<byte> buffer)
        {
            BytesPerSector = BitConverter.ToUInt16(buffer.Slice(0, 2));
            SectorsPerCluster = Convert.ToUInt32(buffer[2]);
            ReservedSectors = BitConverter.ToUInt16(buffer.Slice(3, 2));
            NumberOfFats = buffer[5];
            RootEntries = BitConverter.ToUInt16(buffer.Slice(6, 2));
            SmallSectors = BitConverter.ToUInt16(buffer.Slice(8, 2));
            MediaType = buffer[10];
            SectorsPerFat = BitConverter.ToUInt16(buffer.Slice(11, 2));
            SectorsPerTrack = BitConverter.ToUInt16(buffer.Slice(13, 2));
            NumberOfHeads = BitConverter.ToUInt16(buffer.Slice(15, 2));
            HiddenSectors = BitConverter.ToUInt32(buffer.Slice(17, 4));
        }

        /// <summary>
        /// Copies one cluster, or only the file's remaining tail, from offset to targetStream and
        /// subtracts that amount from remainingSize. Failures inside the try are returned rather
        /// than thrown, so chain walkers can continue and report them together. remainingSize is
        /// reduced before the read, so a failed cluster still counts. Example: with 4096-byte
        /// clusters and 10,000 bytes left, three calls read 4096, 4096 and 1808 bytes.
        /// </summary>
        public static Exception CopyCluster(ulong offset, BootSector bootSector, IPartitionStream partitionStream, Stream targetStream, ref ulong remainingSize)
        {
            partitionStream.Seek(offset);

            try
            {
                byte[] buffer;
                uint clusterSize = bootSector.GetClusterSize();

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

                // A short read counts as a failure, and nothing is written for that cluster.
                if (partitionStream.Read(buffer, 0, buffer.Length) != buffer.Length)
                {
                    throw new Exception(Resources.FailedToReadCluster);
                }

                targetStream.Write(buffer, 0, buffer.Length);
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        /// <summary>
        /// Example: 32 reserved sectors of 512 bytes place the first FAT at byte 16,384.
        /// </summary>
        ulong IBiosParameterBlock.GetFatOffsetInBytes()
        {
            return Convert.ToUInt64(ReservedSectors) * Convert.ToUInt64(BytesPerSector);
        }

        public abstract bool? ClnShut();
        public abstract void CopyAllClusters(uint firstCluster, ICollection<uint> clusters, BootSector bootSector, IPartitionStream partitionStream, Stream targetStream, ulong fileSize, bool isUsed);
        public abstract IBiosParameterBlockForDiskScan DuplicateForDiskScan();
        public abstract ushort GetBackupBootSector();
        public abstract int GetBiosParameterBlockSize();
        public abstract uint? GetFat(int index);
        public abstract uint? GetFatMedia();
        public abstract ulong GetOffset(uint clusterIndex);
        public abstract uint GetRootCluster();
        public abstract ulong GetSectorCount();
        public abstract uint GetSectorsPerFAT();
        public abstract bool? HrdErr();
        public abstract bool IsFatValid();

        /// <summary>
        /// Runs the same two checks as the overload below but stops at the first failure and gives
        /// no messages.
        /// </summary>
        public virtual bool Validate()
        {
            if (BytesPerSector == 0)
            {
                return false;
            }

            if (GetSectorsPerFAT() == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Both checks always run, so each failing rule adds its own message.
        /// </summary>
        public virtual bool Validate(out List<string> errorMessages)
        {
            bool returnValue = true;
            errorMessages = new List<string>();

            if (BytesPerSector == 0)
            {
                errorMessages.Add(Resources.InvalidFATSectorSize);
                returnValue = false;
            }

            if (GetSectorsPerFAT() == 0)
            {
                errorMessages.Add(Resources.InvalidSectorsPerFAT);
                returnValue = false;
            }

            return returnValue;
        }

        public abstract void ReadFAT(IPartitionStream partitionStream);
        public abstract IReadOnlyList<IDirectoryEntry> ReadDirectoryEntries(IPartitionStream partitionStream, BootSector bootSector, IClusterOwner clusterOwner, uint clusterIndex, LoadingProgress processedClusters);
        public abstract IReadOnlyList<IDirectoryEntry> ReadRootDirectoryEntries(IPartitionStream partitionStream, BootSector bootSector, LoadingProgress processedClusters);

        /// <summary>
        /// True when any of the three layouts' checks accepts the buffer, tried in the order shown.
        /// </summary>
        public static bool ValidateBuffer(byte[] buffer, uint startIndex)
        {
            return (BiosParameterBlock.ValidateBuffer(buffer, startIndex)
                 || BiosParameterBlock32.ValidateBuffer(buffer, startIndex)
                 || ExBiosParameterBlock.ValidateBuffer(buffer, startIndex));
        }

        public abstract bool ValidateAllClusters(IDirectoryEntry fileEntry, LoadingProgress clusters);
        public abstract bool ValidateCluster(IDirectoryEntry directoryEntry, LoadingProgress clusters);
   
        /// <summary>
        /// Turns one 32-byte raw entry into a DirectoryEntry, attaches the long-name pieces
        /// gathered before it, and files it under its long name. Returns false only for a zero
        /// first byte, which ends the listing.
        /// </summary>
        protected static bool AddDirectoryEntry(Dictionary<string, List<IDirectoryEntry>> directoryEntries, byte[] buffer, List<LongFileNameEntry> longFileNames, int offset, ReadOnlySpan<byte> entryBuffer)
        {
            if(entryBuffer[0] == 0)
            {
                return false;
            }
            else if (DirectoryEntry.IsLongFileName(entryBuffer[11]))
            {
               longFileNames.Add(new LongFileNameEntry(entryBuffer));
            }
            else
            {
                bool used = true;

                // The first name byte is rewritten in the caller's buffer before parsing.
                // DIR_ENTRY_FIRST_CHAR_IS_E5 becomes the byte 0xE5, and DIR_ENTRY_UNUSED becomes
                // '_' (0x5F), with the entry flagged as not used.
                if (entryBuffer[0] == DirectoryEntry.DIR_ENTRY_FIRST_CHAR_IS_E5)
                {
                    buffer[offset] = 0xe5;
                }
                else if (entryBuffer[0] == DirectoryEntry.DIR_ENTRY_UNUSED)
                {
                    buffer[offset] = 0x5f;
                    used = false;
                }

                entryBuffer = new ReadOnlySpan<byte>(buffer, offset, 32);
                var entry = new DirectoryEntry(entryBuffer, longFileNames, used);
               
                // Entries with the same long name share one list, which SortDirectoryEntries later
                // separates by renaming.
                if (directoryEntries.TryGetValue(entry.LongName, out List<IDirectoryEntry> values) == false)
                {
                    values = new List<IDirectoryEntry>() { entry };
                    directoryEntries[entry.LongName] = values;
                }
                else
                {
                    values.Add(entry);
                }

                // Clearing here ties the gathered long-name pieces to this short entry only.
                longFileNames.Clear();
            }

            return true;
        }

        /// <summary>
        /// Flattens the name groups into one list, with groups that hold any used and valid entry
        /// placed first. Within a group, used and valid entries lead, then newer creation times.
        /// The first entry keeps its name and each later one gets a numbered suffix. Example: three
        /// entries named report.txt become report.txt, report(2).txt and report(3).txt.
        /// </summary>
        protected static IReadOnlyList<IDirectoryEntry> SortDirectoryEntries(Dictionary<string, List<IDirectoryEntry>> directoryEntries)
        {
            var entries = new List<IDirectoryEntry>(directoryEntries.Sum(e => e.Value.Count));

            // get best match then sort by latest created file or folder
            foreach(var pair in directoryEntries.OrderBy(e => e.Value.Any(v => v.IsUsed && v.IsValid) ? 0 : 1))
            {
                if(pair.Value.Count == 1)
                {
                    entries.Add(pair.Value[0]);
                    continue;
                }
                int index = 0;

                // The cast holds because AddDirectoryEntry stores only DirectoryEntry objects.
                // Because index++ runs before the name is built, the second entry's suffix is 2.
                foreach (var v in pair.Value.Cast<DirectoryEntry>().OrderBy(v => v.IsUsed && v.IsValid ? 0 : 1).ThenByDescending(v => v.GetCreateDateTime()))
                {
                    if (index++ == 0)
                    {
                        entries.Add(v);
                    }
                    else
                    {
                        string name = Path.GetFileNameWithoutExtension(v.Name);
                        string ext = Path.GetExtension(v.Name);

                        v.Name = $"{name}({index}){ext}";

                        name = Path.GetFileNameWithoutExtension(v.LongName);
                        ext = Path.GetExtension(v.LongName);
                        v.LongName = $"{name}({index}){ext}";

                        entries.Add(v);
                    }
                }
            }

            return entries;
        }
    }
}
