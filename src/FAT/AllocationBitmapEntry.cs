/*
 * Decodes a fixed 32-byte directory record: a type byte, a flags byte, 18 reserved bytes, a 32-bit
 * first cluster at offset 20 and a 64-bit data length at offset 24. Through the directory-entry
 * interface it is neither file, directory nor volume label, with a constant name and zero size and
 * attribute. Through the cluster-owner interface it is always in use and valid.
 */
using WinFileSearch.Interfaces;

namespace WinFileSearch.FAT
{
    internal class AllocationBitmapEntry : IDirectoryEntry, IClusterOwner
    {
        public byte EntryType { get; private set; }

        public byte BitMapFlags { get; private set; }

        public byte[] Reserved { get; private set; }

        public uint FirstCluster { get; private set; }

        public ulong DataLength { get; private set; }
        string IDirectoryEntry.Name => "AllocationBitmapEntry";

        byte IDirectoryEntry.Attribute => 0;

        ulong IDirectoryEntry.FileSize => 0;

        string IDirectoryEntry.LongName => "AllocationBitmapEntry";

        string IDirectoryEntry.ShortName => "AllocationBitmapEntry";


        bool IClusterOwner.IsUsed => true;

        /// <summary>
        /// Validity is fixed at true, and any attempt to clear it throws NotSupportedException.
        /// </summary>
        bool IClusterOwner.IsValid { get => true; set => throw new NotSupportedException(); }


        /// <summary>
        /// Needs at least 32 bytes, because Slice throws ArgumentOutOfRangeException on a shorter
        /// span.
        /// </summary>
        public AllocationBitmapEntry(ReadOnlySpan<byte> buffer)
        {
            EntryType = buffer[0];
            BitMapFlags = buffer[1];
            Reserved = buffer.Slice(2, 18).ToArray();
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
        /// Access time is just as unavailable, so this cluster-owner member throws like the date
        /// members above.
        /// </summary>
        DateTime IClusterOwner.GetLastAccessDateTime()
        {
            throw new NotSupportedException();
        }
    }
}
