/*
 * Decodes a 32-byte directory record: a type byte, three reserved bytes, a 32-bit table checksum
 * at offset 4, twelve reserved bytes, the first cluster at offset 20 and a 64-bit data length at
 * offset 24. It appears as a zero-size entry with constant names that is neither file, directory
 * nor volume label. As a cluster owner it is always in use and valid.
 */
using WinFileSearch.Interfaces;

namespace WinFileSearch.FAT
{
    internal class UpCaseTableEntry : IDirectoryEntry, IClusterOwner
    {
        public byte EntryType { get; private set; }

        public byte[] Reserved1 { get; private set; }

        public uint TableChecksum { get; private set; }

        public byte[] Reserved2 { get; private set; }

        public uint FirstCluster { get; private set; }

        public ulong DataLength { get; private set; }
        string IDirectoryEntry.Name => "UpCaseTableEntry";

        byte IDirectoryEntry.Attribute => 0;

        ulong IDirectoryEntry.FileSize => 0;

        string IDirectoryEntry.LongName => "UpCaseTableEntry";

        string IDirectoryEntry.ShortName => "UpCaseTableEntry";

        bool IClusterOwner.IsUsed => true;

        /// <summary>
        /// Validity is fixed at true, and setting it throws NotSupportedException.
        /// </summary>
        bool IClusterOwner.IsValid { get => true; set => throw new NotSupportedException(); }

        /// <summary>
        /// Needs at least 32 bytes, because Slice throws on a shorter span. The checksum is stored
        /// but not checked.
        /// </summary>
        public UpCaseTableEntry(ReadOnlySpan<byte> buffer)
        {
            EntryType = buffer[0];
            Reserved1 = buffer.Slice(1, 3).ToArray();
            TableChecksum = BitConverter.ToUInt32(buffer.Slice(4, 4));
            Reserved2 = buffer.Slice(8, 12).ToArray();
            FirstCluster = BitConverter.ToUInt32(buffer.Slice(20, 4));
            DataLength = BitConverter.ToUInt64(buffer.Slice(24, 8));
        }
        bool IDirectoryEntry.IsDirectory() => false;

        bool IDirectoryEntry.IsVolumeLabel() => false;

        bool IDirectoryEntry.IsFile() => false;

        /// <summary>
        /// This entry has no timestamps, so the date members throw and HasValidDates is false.
        /// </summary>
        DateTime IDirectoryEntry.GetCreateDateTime()
        {
            throw new NotSupportedException();
        }

        DateTime IDirectoryEntry.GetLastModifiedDateTime()
        {
            throw new NotSupportedException();
        }

        bool IDirectoryEntry.HasValidDates()
        {
            return false;
        }

        /// <summary>
        /// Access time is unavailable too and throws, like the other date members.
        /// </summary>
        DateTime IClusterOwner.GetLastAccessDateTime()
        {
            throw new NotSupportedException();
        }
    }
}
