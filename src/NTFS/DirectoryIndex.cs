using System;
using System.Collections.Generic;

namespace WinFileSearch.NTFS
{
    /// <summary>
    /// The entries of a directory index ($I30), read from the index nodes of an $INDEX_ROOT or the
    /// index records of an $INDEX_ALLOCATION.
    /// </summary>
    internal class DirectoryIndex
    {
        private const byte ENTRY_LAST = 0x02;

        private readonly List<DirectoryEntry> _DirectoryEntries = new();

        public IEnumerable<DirectoryEntry> DirectoryEntries => _DirectoryEntries;

        /// <summary>
        /// Reads the entries of one index node, starting at its node header: the entries offset
        /// and their total size, both from the header's start.
        /// </summary>
        public void AddEntries(ReadOnlySpan<byte> node)
        {
            if (node.Length < 16)
            {
                throw new InvalidDirectoryIndexException();
            }

            uint offset = BitConverter.ToUInt32(node.Slice(0, 4));
            uint end = BitConverter.ToUInt32(node.Slice(4, 4));
            if (end > node.Length || offset > end)
            {
                throw new InvalidDirectoryIndexException();
            }

            while (offset + 16 <= end)
            {
                var entry = node[(int)offset..(int)end];
                ushort entryLength = BitConverter.ToUInt16(entry.Slice(8, 2));
                ushort keyLength = BitConverter.ToUInt16(entry.Slice(10, 2));
                if ((entry[12] & ENTRY_LAST) != 0)
                {
                    break;
                }
                if (entryLength < 16 || entryLength > entry.Length || 16 + keyLength > entryLength)
                {
                    throw new InvalidDirectoryIndexException();
                }

                _DirectoryEntries.Add(new DirectoryEntry(new AttributeFileName(entry.Slice(16, keyLength)), BitConverter.ToUInt64(entry.Slice(0, 8))));
                offset += entryLength;
            }
        }
    }
}
