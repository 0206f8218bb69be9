/*
 * Reads a reference from the first 8 bytes of a span in the machine's byte order: a 32-bit low
 * part, a 16-bit high part, then a 16-bit sequence number.
 */
using System;

namespace WinFileSearch.NTFS
{
    internal class InodeReferenceInfo
    {
        public uint InodeNumberLowPart { get; private set; }
        public ushort InodeNumberHighPart { get; private set; }
        public ushort SequenceNumber { get; private set; }

        public InodeReferenceInfo(ReadOnlySpan<byte> buffer)
        {
            InodeNumberLowPart = BitConverter.ToUInt32(buffer.Slice(0, 4));
            InodeNumberHighPart = BitConverter.ToUInt16(buffer.Slice(4, 2));
            SequenceNumber = BitConverter.ToUInt16(buffer.Slice(6, 2));
        }
    }
}
