/*
 * Parses the common header of an NTFS attribute from a byte span: its type, total length,
 * nonresident flag, name length and offset, flags and attribute number, then decodes the optional
 * UTF-16 name. Subclasses report data sizes and copy data. When an attribute is built with its
 * offset inside the file record, GetAttributeBufferFromFileRecordBuffer can later cut exactly this
 * attribute's bytes out of a full record buffer.
 */
using System;
using System.IO;
using System.Text;
using WinFileSearch.Interfaces;
using Res = WinFileSearch.Properties.Resources;

namespace WinFileSearch.NTFS
{
    abstract class Attribute
    {
        public AttributeType AttributeType { get; private set; }

        public uint Length { get; private set; }

        public bool Nonresident { get; private set; }

        public byte NameLength { get; private set; }

        public ushort NameOffset { get; private set; }

        public ushort Flags { get; private set; }

        public ushort AttributeNumber { get; private set; }

        private string _Name;
        public string Name { get { return _Name; }  } // Unicode

        public int? OffsetFromFileHeader { get; private set; }

        protected Attribute(ReadOnlySpan<byte> buffer) : this(buffer, null)
        {
        }

        /// <summary>
        /// offsetFromFileHeader is where the attribute starts inside the file record, and leaving
        /// it null makes GetAttributeBufferFromFileRecordBuffer throw.
        /// </summary>
        protected Attribute(ReadOnlySpan<byte> buffer, int? offsetFromFileHeader) 
        {
            OffsetFromFileHeader = offsetFromFileHeader;

            AttributeType = (AttributeType)BitConverter.ToInt32(buffer.Slice(0, 4));
            Length = BitConverter.ToUInt32(buffer.Slice(4, 4));
            // ToBoolean reads one byte, and any nonzero value counts as nonresident.
            Nonresident = System.BitConverter.ToBoolean(buffer.Slice(8, 1));
            NameLength = buffer[9];
            NameOffset = BitConverter.ToUInt16(buffer.Slice(10, 2));

            // NameLength counts UTF-16 characters of two bytes each, so a length of 4 at offset
            // 0x18 needs bytes 0x18 through 0x1F inside the span.
            int nameByteCount = NameLength * 2;
            // The name must lie wholly inside the span, otherwise the attribute is rejected before
            // Flags and AttributeNumber are read.
            if (NameOffset + nameByteCount > buffer.Length)
            {
                throw new System.ArgumentException(Res.InvalidAttributeName);
            }

            Flags = BitConverter.ToUInt16(buffer.Slice(12, 2));
            AttributeNumber = BitConverter.ToUInt16(buffer.Slice(14, 2));

            if (nameByteCount == 0)
            {
                _Name = string.Empty;
            }
            else
            {
                _Name = System.Text.Encoding.Unicode.GetString(buffer.Slice(NameOffset, nameByteCount));
            }
        }

        internal abstract ulong GetDataSize();

        internal abstract ulong GetAllocatedDataSize();

        internal abstract void CopyData(IPartitionStream sourceStream, FileRecordHeader fileRecordHeader, Stream targetStream);

        protected ReadOnlySpan<byte> GetAttributeBufferFromFileRecordBuffer(byte[] fileRecordBuffer)
        {
            if (!this.OffsetFromFileHeader.HasValue)
            {
                throw new ArgumentException(Res.OffsetInMftNotAvailable);
            }

            // Rejects a Length that runs past the end of the buffer, for example offset 0x38 with
            // Length 0x400 in a 1024-byte buffer fails because only 968 bytes remain, and an
            // offset beyond the buffer makes the right side negative and also fails.
            if (this.Length > fileRecordBuffer.Length - this.OffsetFromFileHeader)
            {
                throw new ArgumentException(Res.InvalidAttributeLength);
            }

            // Once the check above passes, Length is no larger than the buffer, so converting it
            // to Int32 cannot overflow.
            return new ReadOnlySpan<byte>(fileRecordBuffer, this.OffsetFromFileHeader!.Value, Convert.ToInt32(this.Length));
        }

    }
}
