/*
 * Parses the 16-byte header shared by NTFS multi-sector records: a four-byte type tag, the update
 * sequence array offset and count, and a sequence number. Parsing fails fast when the tag is not
 * one of the five known constants, and the thrown exception carries the rejected value. The copy
 * constructor duplicates another header's fields without reparsing.
 */
using WinFileSearch.Properties;

namespace WinFileSearch.NTFS
{
    /// <summary>
    /// Abstraction of the first 16 bytes of a FILE, INDX, BAAD, HOLE, or CHKD record in NTFS format.
    /// </summary>
    internal class RecordHeader
    {
        public const uint FileRecordType = 0x454C4946;
        public const uint IndxRecordType = 0x58444E49;
        public const uint BaadRecordType = 0x44414142;
        public const uint HoleRecordType = 0x454C4F48;
        public const uint ChkdRecordType = 0x444B4843;
        public uint RecordType { get; private set; }
        public ushort UsaOffset { get; private set; }
        public ushort UsaCount { get; private set; }
        public ulong Usn { get; private set; }
        public RecordHeader(RecordHeader header)
        {
            this.RecordType = header.RecordType;
            this.UsaOffset = header.UsaOffset;
            this.UsaCount = header.UsaCount;
            this.Usn = header.Usn;
        }
        /// <summary>
        /// Reads the tag first and rejects unknown values before touching any other field. The
        /// buffer must hold at least 16 bytes.
        /// </summary>
        public RecordHeader(ReadOnlySpan<byte> buffer)
        {
            this.RecordType = BitConverter.ToUInt32(buffer);

            if (this.RecordType != FileRecordType
                && this.RecordType != IndxRecordType
                && this.RecordType != BaadRecordType
                && this.RecordType != HoleRecordType
                && this.RecordType != ChkdRecordType)
            {
                throw new RecordHeaderTypeException(Resources.InvalidRecordType, this.RecordType);
            }

            this.UsaOffset = BitConverter.ToUInt16(buffer[4..6]);
            this.UsaCount = BitConverter.ToUInt16(buffer[6..8]);
            this.Usn = BitConverter.ToUInt64(buffer[8..16]);
        }
    }

    class RecordHeaderException : Exception
    {
        public RecordHeaderException(string message) : base(message) { }
    }

    /// <summary>
    /// Keeps the rejected tag so a catch block can tell which value failed.
    /// </summary>
    class RecordHeaderTypeException : RecordHeaderException
    {
        public uint RecordType { get; private set; }
        public RecordHeaderTypeException(string error, uint recordType) : base(error) { this.RecordType = recordType; }
    }
}
