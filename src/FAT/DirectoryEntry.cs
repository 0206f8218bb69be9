/*
 * Parses one 32-byte FAT directory entry into its name, attribute byte, timestamps, first cluster
 * and size, and turns the packed date and time words into DateTime values. The first constructor
 * decodes the fixed fields and builds a lowercase 8.3 name, keeping the case for volume labels.
 * The second constructor also joins a list of long-name entries, taken in reverse order, into Name
 * and LongName. The date getters fall back to the last-modified stamp when a date word is zero,
 * and to a fixed value when the fields form no valid date; HasValidDates decodes the same way but
 * returns false instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;

namespace WinFileSearch.FAT
{
    class DirectoryEntry : IDirectoryEntry, IClusterOwner
    {
        public const byte DIR_ENTRY_LAST_AND_UNUSED = 0;        
        public const byte DIR_ENTRY_UNUSED = 0xE5;              
        public const byte DIR_ENTRY_FIRST_CHAR_IS_E5 = 0x05;    
        public const byte DIR_ENTRY_DIRECTORY = 0x2E;           

        public const byte DIR_ENTRY_BITMAP = 0x81;              
        public const byte DIR_ENTRY_UP_CASE_TABLE = 0x82;       
        public const byte DIR_ENTRY_VOLUME_LABEL = 0x83;        
        public const byte DIR_ENTRY_FILE_AND_DIRECTORY = 0x85;  
        public const byte DIR_ENTRY_STREAM_EXTENSION = 0xC0;    
        public const byte DIR_ENTRY_FILE_NAME = 0xC1;           
        public const byte DIR_ENTRY_WIN_CE_ACL = 0xC2;          
        public const byte DIR_ENTRY_VOLUME_GUID = 0xA0;         
        public const byte DIR_ENTRY_TEXFAT_PADDING = 0xA1;      
        public const byte DIR_ENTRY_WINCE_ACT = 0xA2;           

        /// <summary>
        /// The constructor reads offsets 0 to 31, so the buffer it gets must hold at least this
        /// many bytes.
        /// </summary>
        public const int DIRECTORYENTRY_SIZE = 32;

        public const byte ATTRIBUTE_READONLY = 0x01;        
        public const byte ATTRIBUTE_HIDDEN = 0x02;          
        public const byte ATTRIBUTE_SYSTEM = 0x04;          
        public const byte ATTRIBUTE_VOL_LABEL = 0x08;       
        public const byte ATTRIBUTE_DIRECTORY = 0x10;       
        public const byte ATTRIBUTE_ARCHIVE_FLAG = 0x20;    
        /// <summary>
        /// 0x0F is the read-only, hidden, system and volume-label bits together. IsLongFileName
        /// masks with 0x3F, so the directory and archive bits must be clear, while the top two bits
        /// are ignored: 0x4F matches, but 0x2F does not.
        /// </summary>
        public const byte ATTRIBUTE_LONG_NAME = 0x0F;       
        public const byte ATTRIBUTE_LONG_NAME_MASK = 0x3F;  

        public string               Name { get; set; }
        public byte                 Attribute { get; set; }
        public byte                 Reserved { get; private set; }
        public byte                 CrtTimeTenth { get; set; }
        public ushort               CreateTime { get; set; }
        public ushort               CreateDate { get; set; }
        public ushort               LastAccessDate { get; set; }
        public ushort               LastModifiedTime { get; set; }
        public ushort               LastModifiedDate { get; set; }
        public uint                 FirstCluster { get; set; }
        public ulong                FileSize { get; set; }
        public string?              LongName { get; set; }
        public string?              ShortName { get; set; }
        public bool                 IsUsed { get; set; }
        public bool                 IsValid { get; set; } = true;

        /// <summary>
        /// Initialised a directory entry from binary data.
        /// </summary>
        /// <param name="buffer">Buffer containing the directory entry data.</param>
        public DirectoryEntry(ReadOnlySpan<byte> buffer)
        {
            // Read first because IsVolumeLabel, called while the name is built, depends on it.
            Attribute = buffer[11];

            // The 8-byte name and 3-byte extension are ASCII-decoded, cut at the first NUL and
            // trimmed of spaces; "README  " and "TXT" become "readme.txt".
            var name = DirectoryEntry.TrimNameString(Encoding.ASCII.GetString(buffer[..8])).Trim();
            var ext = DirectoryEntry.TrimNameString(Encoding.ASCII.GetString(buffer[8..(8 + 3)])).Trim();

            // An empty extension gives just the name, with no trailing dot.
            if (!String.IsNullOrEmpty(ext)) {
                if(!IsVolumeLabel()) {
                    // Format name for display
                    name = name.ToLower();
                    ext = ext.ToLower();
                }

                // All three names start out equal; the long-name constructor may later replace
                // Name and LongName but keeps ShortName.
                ShortName = Name = LongName = name + "." + ext;
            }
            else {
                if(!IsVolumeLabel())
                    name = name.ToLower();
                ShortName = Name = LongName = name;
            }

            Reserved = buffer[12];
            CrtTimeTenth = buffer[13];
            CreateTime = BitConverter.ToUInt16(buffer[14..(14 + 2)]);
            CreateDate = BitConverter.ToUInt16(buffer[16..(16 + 2)]);
            LastAccessDate = BitConverter.ToUInt16(buffer[18..(18 + 2)]);
            LastModifiedTime = BitConverter.ToUInt16(buffer[22..(22 + 2)]);
            LastModifiedDate = BitConverter.ToUInt16(buffer[24..(24 + 2)]);
            // The cluster number is the low word at offset 26 plus the high word at offset 20
            // shifted left 16; a high word of 1 and a low word of 2 give 65538.
            FirstCluster = (Convert.ToUInt32(BitConverter.ToUInt16(buffer[26..(26 + 2)])) + (Convert.ToUInt32(BitConverter.ToUInt16(buffer[20..(20 + 2)])) << 16));
            FileSize = BitConverter.ToUInt32(buffer[28..(28 + 4)]);
            // The other constructor overwrites this with the caller's flag.
            IsUsed = true;
        }

        /// <summary>
        /// Initialised a directory entry from binary data.
        /// </summary>
        /// <param name="buffer">Buffer containing the directory entry data.</param>
        /// <param name="longFileNameEntries"></param>
        /// <param name="isUsed"></param>
        public DirectoryEntry(ReadOnlySpan<byte> buffer, IReadOnlyList<LongFileNameEntry> longFileNameEntries, bool isUsed) : this(buffer)
        {
            // The list is reversed before joining, so its last item supplies the start of the
            // name; each piece is already cut at its first NUL. With an empty list the 8.3 name
            // stays.
            if(longFileNameEntries.Count > 0) {
                Name = LongName = String.Concat(longFileNameEntries.Reverse().Select(n => n.Name));
            }

            IsUsed = isUsed;
        }

        /// <summary>
        /// Gets the create date and time.
        /// </summary>
        /// <returns>The create date and time.</returns>
        public DateTime GetCreateDateTime()
        {
            // A zero date word means no creation stamp, so the last-modified value is returned
            // instead.
            if (CreateDate == 0)
                return GetLastModifiedDateTime();

            // Get timestamp
            int second = (CreateTime & 0x1F) << 1;
            // Bits 0-4 of the time word hold seconds divided by two, bits 5-10 the minutes and
            // bits 11-15 the hours. Raw values 30 and 31 give 60 and 62, which are reset to 0
            // instead of failing.
            if (second > 59)
                second = 0;

            // Milliseconds: the byte counts 10 ms units, 0 to 199, so it adds at most one second
            int millisecond = CrtTimeTenth * 10;
            // A value of 150 gives 1500 ms, which becomes one more second plus 500 ms.
            if (millisecond >= 1000) {
                second += millisecond / 1000;
                millisecond %= 1000;
            }

            // Date & time
            try {
                // Bits 9-15 of the date word are years since 1980, bits 5-8 the month and bits 0-4
                // the day. A month or day of 0, or any other impossible field, makes the
                // constructor throw, and the catch returns the fixed fallback.
                return new DateTime(
                    ((CreateDate & 0xFE00) >> 9) + 1980,
                    (CreateDate & 0x1E0) >> 5,
                    (CreateDate & 0x1F),
                    (CreateTime & 0xF800) >> 11,
                    (CreateTime & 0x7E0) >> 5,
                    second,
                    millisecond
                );
            }
            catch {
                return new DateTime(1980, 1, 1);
            }
        }

        /// <summary>
        /// Gets the last modified date and time.
        /// </summary>
        /// <returns>The last modified date and time.</returns>
        public DateTime GetLastModifiedDateTime()
        {
            // Get timestamp
            int second = (LastModifiedTime & 0x1F) << 1;
            // Same layout as the create stamp but without the 10 ms byte. There is no zero check,
            // so an all-zero date word has month 0 and ends in the fallback.
            if (second > 59)
                second = 0;

            // Date & time
            try {
                return new DateTime(
                ((LastModifiedDate & 0xFE00) >> 9) + 1980,
                (LastModifiedDate & 0x1E0) >> 5,
                (LastModifiedDate & 0x1F),
                (LastModifiedTime & 0xF800) >> 11,
                (LastModifiedTime & 0x7E0) >> 5,
                second
            );
            }
            catch {
                return new DateTime(1980, 1, 1);
            }
        }

        /// <summary>
        /// Gets the last access date and time.
        /// </summary>
        /// <returns>The last access date and time.</returns>
        public DateTime GetLastAccessDateTime()
        {
            // Only a date is stored for last access, so the result always has a midnight time.
            if (LastAccessDate == 0)
                return GetLastModifiedDateTime();

            // Date & time
            try {
                return new DateTime(
                ((LastAccessDate & 0xFE00) >> 9) + 1980,
                (LastAccessDate & 0x1E0) >> 5,
                (LastAccessDate & 0x1F)
            );
            }
            catch {
                return new DateTime(1980, 1, 1);
            }
        }

        /// <summary>
        /// Returns true of the dates are valid.
        /// </summary>
        public bool HasValidDates()
        {
            // Check create date
            if (CreateDate != 0) {
                int second = (CreateTime & 0x1F) << 1;
                // The value is a masked, shifted field and can't be negative, so only 60 and 62
                // fail here. Unlike GetCreateDateTime, this check rejects the value instead of
                // resetting it.
                if (second is < 0 or > 59)
                    return false;

                int millisecond = CrtTimeTenth * 10;
                if (millisecond >= 1000) {
                    second += millisecond / 1000;
                    millisecond %= 1000;
                }

                try {
                    _ = new DateTime(
                        ((CreateDate & 0xFE00) >> 9) + 1980,
                        (CreateDate & 0x1E0) >> 5,
                        (CreateDate & 0x1F),
                        (CreateTime & 0xF800) >> 11,
                        (CreateTime & 0x7E0) >> 5,
                        second,
                        millisecond
                    );
                }
                catch {
                    return false;
                }
            }

            // Check last access date
            if (LastAccessDate > 0) {
                try {
                    _ = new DateTime(
                        ((LastAccessDate & 0xFE00) >> 9) + 1980,
                        (LastAccessDate & 0x1E0) >> 5,
                        (LastAccessDate & 0x1F));
                }
                catch {
                    return false;
                }
            }

            // Check last modified date
            int lastModifiedSecond = (LastModifiedTime & 0x1F) << 1;
            // The last-modified stamp is checked even when it is zero, so an all-zero modified
            // date makes this method return false.
            if (lastModifiedSecond is < 0 or > 59)
                return false;

            try {
                _ = new DateTime(
                    ((LastModifiedDate & 0xFE00) >> 9) + 1980,
                    (LastModifiedDate & 0x1E0) >> 5,
                    (LastModifiedDate & 0x1F),
                    (LastModifiedTime & 0xF800) >> 11,
                    (LastModifiedTime & 0x7E0) >> 5,
                    lastModifiedSecond);
                return true;
            }
            catch {
                return false;
            }
        }

        public bool IsDirectory()
        {              
            // Masking with 0x18 keeps the volume-label and directory bits. The entry is a
            // directory only when the directory bit is set and the volume-label bit is clear, so
            // long-name entries (0x0F) and volume labels are not directories.
            return (this.Attribute & 0x18) == DirectoryEntry.ATTRIBUTE_DIRECTORY;
        }

        public static bool IsLongFileName(byte attrByte) => (attrByte & DirectoryEntry.ATTRIBUTE_LONG_NAME_MASK) == DirectoryEntry.ATTRIBUTE_LONG_NAME;

        public bool IsVolumeLabel() => (this.Attribute & DirectoryEntry.ATTRIBUTE_VOL_LABEL) == DirectoryEntry.ATTRIBUTE_VOL_LABEL;

        /// <summary>
        /// The exact complement of IsDirectory, so volume labels and long-name entries also count
        /// as files here.
        /// </summary>
        public bool IsFile() => (this.Attribute & 0x18) != DirectoryEntry.ATTRIBUTE_DIRECTORY;

        public static string TrimNameString(string name)
        {
            // Returns the string unchanged when it holds no NUL; callers trim spaces themselves.
            var end = name.IndexOf('\0');
            if (end >= 0) {
                name = name[..end];
            }

            return name;
        }
    }
}
