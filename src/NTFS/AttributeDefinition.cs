using System;
using WinFileSearch.Properties;

namespace WinFileSearch.NTFS
{
    /// <summary>
    /// Defines an attribute define entry in the $AttrDef file. 
    /// </summary>
    /// <remarks> About NTFS attribute types: https://www.ntfs.com/ntfs-attributes.htm
    /// </remarks>
    internal class AttributeDefinition
    {
        public ushort[] AttributeName { get; private set; }         // Unicode, padded with zeros.
        public uint AttributeNumber { get; private set; }           // Type value (for single instance attributes, this equals the Attribute type).
        public uint[] Unknown { get; private set; }                 // always 0?
        public uint Flags { get; private set; }                     // Defines some (?) attribute flags: COLLATION_RULE = 0x02, INDEXABLE = 0x04, INDEX = 0x40.
        public ulong MinimumSize { get; private set; }              // often 0?
        public ulong MaximumSize { get; private set; }              // the maximum size - if the file size exceeds this limit there will be an error. This should be set to '0xFFFF_FFFF_FFFF_FFFF' for attributes that can be non-resident.

        public AttributeDefinition(ReadOnlySpan<byte> buffer)
        {
            // The name field alone takes 128 bytes (64 UTF-16 units), so shorter input is rejected
            // before any slicing.
            if (buffer.Length < 128)
                throw new ArgumentException(Resources.InvalidAttributeName);

            AttributeName = new ushort[64];
            for (int i = 0; i < 64; i++)
                AttributeName[i] = BitConverter.ToUInt16(buffer.Slice(i * 2, 2));

            // The type value sits right after the 128-byte name, so the name must be fully read
            // first.
            AttributeNumber = BitConverter.ToUInt32(buffer.Slice(128, 4));

            // The fixed entry ends at byte 160 (MaximumSize is 8 bytes at 152); the second check
            // lets a 128-159 byte buffer fail only after the name has been parsed.
            if (buffer.Length < 160)
                throw new ArgumentException(Resources.InvalidAttributeDefinition);

            // Byte offset 136: ?? (typically both are 0, unless Attribute Number == 0x80)
            Unknown = new uint[] { BitConverter.ToUInt32(buffer.Slice(132, 4)), BitConverter.ToUInt32(buffer.Slice(136, 4)) };

            Flags = BitConverter.ToUInt32(buffer.Slice(140, 4));
            MinimumSize = BitConverter.ToUInt64(buffer.Slice(144, 8));
            MaximumSize = BitConverter.ToUInt64(buffer.Slice(152, 8));
        }
    }
}
