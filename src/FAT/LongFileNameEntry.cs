using System;
using System.Linq;
using System.Text;

namespace WinFileSearch.FAT
{
    /// <summary>
    /// One long-file-name record holding 13 UTF-16 characters spread over three fields of the
    /// 32-byte record.
    /// </summary>
    class LongFileNameEntry
    {
        public byte Order { get; private set; }
        public string Name { get; private set; }
        public byte Attribute { get; private set; }
        public byte Type { get; private set; }
        public byte CheckSum { get; private set; }
        public ushort FirstClusLo { get; private set; }

        /// <summary>
        /// Initialises a long file name directory entry from binary data.
        /// </summary>
        /// <param name="buffer">Buffer containing the long file name directory entry.</param>
        public LongFileNameEntry(ReadOnlySpan<byte> buffer)
        {
            // The three fields are 5, 6 and 2 characters long; the text is cut at the first NUL,
            // so the final record of a name yields fewer characters.
            Name = DirectoryEntry.TrimNameString(Encoding.Unicode.GetString(buffer[1..(1 + 10)])
                + Encoding.Unicode.GetString(buffer[14..(14 + 12)])
                + Encoding.Unicode.GetString(buffer[28..(28 + 4)]));
            Order = buffer[0];
            Attribute = buffer[11];
            Type = buffer[12];
            CheckSum = buffer[13];
            FirstClusLo = BitConverter.ToUInt16(buffer[26..(26 + 2)]);
        }
    }
}
