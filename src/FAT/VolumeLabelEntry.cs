/*
 * Decodes a 32-byte volume label record and presents it as a directory entry that is a volume
 * label, with a fixed attribute, no first cluster and zero size. Its dates come from settable
 * properties that fall back to 1 January 1980 when unset, so it always reports valid dates.
 */
using WinFileSearch.Interfaces;

namespace WinFileSearch.FAT
{
    internal class VolumeLabelEntry : IDirectoryEntry, IClusterOwner
    {
        public byte EntryType { get; private set; }

        public byte CharacterCount { get; private set; }

        public string VolumeLabel { get; private set; }

        public byte[] Reserved { get; private set; }

        string IDirectoryEntry.Name => VolumeLabel;

        byte IDirectoryEntry.Attribute => 0x83;

        uint IDirectoryEntry.FirstCluster => 0;

        ulong IDirectoryEntry.FileSize => 0;

        string IDirectoryEntry.LongName => VolumeLabel;

        string IDirectoryEntry.ShortName => VolumeLabel;

        /// <summary>
        /// The entry counts as used when the top bit of the type byte is set; for example, 0x83 is
        /// in use and 0x03 is not.
        /// </summary>
        bool IClusterOwner.IsUsed => (EntryType & 0b1000_0000) == 0b1000_0000;

        /// <summary>
        /// Starts true and, unlike the other special record types, can be cleared.
        /// </summary>
        public bool IsValid { get; set; }

        public DateTime? SysVolInfoCreateTime { get; set; }

        public DateTime? SysVolInfoLastModTime { get; set; }

        public DateTime? SysVolInfoLastAccessTime { get; set; }

        public VolumeLabelEntry(ReadOnlySpan<byte> buffer)
        {
            EntryType = buffer[0];
            CharacterCount = buffer[1];
            // Characters are UTF-16 at two bytes each, so the count is doubled and capped at 22
            // bytes, which is 11 characters; a count of 5 reads 10 bytes from offset 2.
            var unicodeValue = Convert.ToInt32(CharacterCount) << 1;
            VolumeLabel = System.Text.Encoding.Unicode.GetString(buffer.Slice(2, unicodeValue < 22 ? unicodeValue : 22));
            Reserved = buffer.Slice(24, 8).ToArray();

            IsValid = true;
        }

        #region Interfaces.IDirectoryEntry
        DateTime IDirectoryEntry.GetCreateDateTime()//It's not mean to be here, my hacky way to support IDeletedDirectory interface
        {
            return SysVolInfoCreateTime ?? new DateTime(1980, 1, 1);
        }

        DateTime IDirectoryEntry.GetLastModifiedDateTime()//It's not mean to be here, my hacky way to support IDeletedDirectory interface
        {
            return SysVolInfoLastModTime ?? new DateTime(1980, 1, 1);
        }

        public DateTime GetLastAccessDateTime()
        {
            return SysVolInfoLastAccessTime ?? new DateTime(1980, 1, 1);
        }

        bool IDirectoryEntry.HasValidDates()
        {
            return true;
        }

        bool IDirectoryEntry.IsDirectory() => false;

        bool IDirectoryEntry.IsVolumeLabel() => true;

        bool IDirectoryEntry.IsFile() => false;
        #endregion
    }
}
