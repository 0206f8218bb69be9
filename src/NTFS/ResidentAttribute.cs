/*
 * Holds an attribute whose value sits inside the file record. The constructor keeps the value's
 * length and offset from the attribute header. GetValues later slices the value out of the
 * header's record buffer, and CopyData writes that slice unchanged.
 */
using System;
using System.IO;
using WinFileSearch.Interfaces;
using Res = WinFileSearch.Properties.Resources;

namespace WinFileSearch.NTFS
{
    /// <summary>
    /// An attribute whose value is stored inside the file record itself.
    /// </summary>
    class ResidentAttribute : Attribute
    {
        public uint ValueLength { get; private set; }

        public ushort ValueOffset { get; private set; }

        public ResidentAttribute(ReadOnlySpan<byte> buffer, int offset) : base(buffer, offset)
        {
            ValueLength = BitConverter.ToUInt32(buffer.Slice(16, 4));
            ValueOffset = BitConverter.ToUInt16(buffer.Slice(20, 2));
        }

        /// <summary>
        /// The value bytes, read from the record buffer of the header.
        /// </summary>
        public ReadOnlySpan<byte> GetValues(FileRecordHeaderBase fileRecordHeader)
        {
            var attributeBuffer = GetAttributeBufferFromFileRecordBuffer(fileRecordHeader.Buffer);
            // The sum is taken in 64 bits so a huge length cannot wrap; with offset 24 and length
            // 48, the attribute buffer needs at least 72 bytes.
            if (ValueOffset + (ulong)ValueLength > (ulong)attributeBuffer.Length)
            {
                throw new ArgumentException(Res.IsBeyondEndOfAttribute);
            }

            return attributeBuffer.Slice(ValueOffset, (int)ValueLength);
        }

        internal override ulong GetDataSize() => ValueLength;

        internal override ulong GetAllocatedDataSize() => ValueLength;

        internal override void CopyData(IPartitionStream sourceStream, FileRecordHeader fileRecordHeader, Stream targetStream)
        {
            // The bytes come from the record in memory, so sourceStream is not read.
            targetStream.Write(GetValues(fileRecordHeader));
        }
    }
}
