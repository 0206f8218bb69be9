using System;
using System.Collections.Generic;
using Res = WinFileSearch.Properties.Resources;

namespace WinFileSearch.NTFS
{
    /// <summary>
    /// The value of an $ATTRIBUTE_LIST attribute: where each attribute of a file that spans
    /// several records is kept.
    /// </summary>
    internal class AttributeAttributeList
    {
        /// <summary>
        /// One list entry; SequenceNumber belongs to the reference of the record holding the
        /// attribute.
        /// </summary>
        public record Entry(AttributeType AttributeType, ushort SequenceNumber);

        public IReadOnlyList<Entry> Entries { get; private set; }

        public AttributeAttributeList(ReadOnlySpan<byte> buffer)
        {
            var entries = new List<Entry>();
            int offset = 0;
            while (offset + 0x1A <= buffer.Length)
            {
                ushort entryLength = BitConverter.ToUInt16(buffer.Slice(offset + 4, 2));
                if (entryLength < 0x1A || offset + entryLength > buffer.Length)
                {
                    throw new ArgumentException(Res.InvalidAttributeAttributeList);
                }

                entries.Add(new Entry((AttributeType)BitConverter.ToInt32(buffer.Slice(offset, 4)), BitConverter.ToUInt16(buffer.Slice(offset + 0x16, 2))));
                offset += entryLength;
            }
            Entries = entries;
        }
    }
}
