using System;

namespace WinFileSearch.NTFS
{
    /// <summary>
    /// The value of an $INDEX_ALLOCATION attribute: index records ("INDX"), each with its
    /// update-sequence fixup and one index node. Slots that hold no index record are passed over.
    /// </summary>
    internal class AttributeIndexAllocation
    {
        private const int NODE_OFFSET = 0x18;

        public DirectoryIndex DirectoryIndex { get; } = new();

        public AttributeIndexAllocation(ReadOnlySpan<byte> buffer)
        {
            int offset = 0;
            int lastRecordSize = 0;
            while (offset + NODE_OFFSET + 16 <= buffer.Length)
            {
                var slot = buffer[offset..];
                if (BitConverter.ToUInt32(slot) != RecordHeader.IndxRecordType)
                {
                    // All records of an index have one size, so a free slot is as long as the last.
                    if (lastRecordSize == 0)
                    {
                        break;
                    }
                    offset += lastRecordSize;
                    continue;
                }

                // The record's size is its node's offset plus the node's allocated size.
                int recordSize = NODE_OFFSET + (int)BitConverter.ToUInt32(slot.Slice(NODE_OFFSET + 8, 4));
                if (recordSize <= NODE_OFFSET || recordSize > slot.Length)
                {
                    throw new InvalidDirectoryIndexException();
                }

                byte[] record = slot[..recordSize].ToArray();
                ApplyFixup(record);
                DirectoryIndex.AddEntries(new ReadOnlySpan<byte>(record, NODE_OFFSET, recordSize - NODE_OFFSET));
                offset += lastRecordSize = recordSize;
            }
        }

        /// <summary>
        /// Each stride of the record ends with the update sequence number; the array keeps the
        /// bytes that stood there.
        /// </summary>
        private static void ApplyFixup(byte[] record)
        {
            var header = new RecordHeader(record);
            if (header.UsaCount < 2 || header.UsaOffset + header.UsaCount * 2 > record.Length)
            {
                throw new InvalidDirectoryIndexException();
            }

            int stride = record.Length / (header.UsaCount - 1);
            for (int i = 1; i < header.UsaCount; i++)
            {
                int end = i * stride - 2;
                if (record[end] != record[header.UsaOffset] || record[end + 1] != record[header.UsaOffset + 1])
                {
                    throw new InvalidDirectoryIndexException();
                }
                record[end] = record[header.UsaOffset + i * 2];
                record[end + 1] = record[header.UsaOffset + i * 2 + 1];
            }
        }
    }
}
