/*
 * Reads the fixed start of a $STANDARD_INFORMATION value from a span into three 64-bit times and
 * the 32-bit attribute flags.
 */
using System;
using Res = WinFileSearch.Properties.Resources;

namespace WinFileSearch.NTFS
{
    /// <summary>
    /// The value of a $STANDARD_INFORMATION attribute. The times are FILETIME values.
    /// </summary>
    internal class AttributeStandardInformation
    {
        public ulong CreationTime { get; private set; }
        public ulong LastWriteTime { get; private set; }
        public ulong LastAccessTime { get; private set; }
        public uint FileAttributes { get; private set; }

        public AttributeStandardInformation(ReadOnlySpan<byte> buffer)
        {
            // Values shorter than 48 bytes throw, although the fields read here end at byte 0x24.
            if (buffer.Length < 0x30)
            {
                throw new ArgumentException(Res.InvalidAttributeLength);
            }

            CreationTime = BitConverter.ToUInt64(buffer.Slice(0x00, 8));
            LastWriteTime = BitConverter.ToUInt64(buffer.Slice(0x08, 8));
            // The 8 bytes at 0x10 are skipped, so last access comes from 0x18.
            LastAccessTime = BitConverter.ToUInt64(buffer.Slice(0x18, 8));
            FileAttributes = BitConverter.ToUInt32(buffer.Slice(0x20, 4));
        }
    }
}
