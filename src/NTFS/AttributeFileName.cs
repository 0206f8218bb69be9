using System;
using System.Text;
using Res = WinFileSearch.Properties.Resources;

namespace WinFileSearch.NTFS
{
    /// <summary>
    /// The value of a $FILE_NAME attribute, also the key of a directory index entry. The times are
    /// FILETIME values.
    /// </summary>
    internal class AttributeFileName
    {
        public enum NameTypeEnum : byte
        {
            POSIX = 0,
            Windows = 1,
            DOSWindows = 2,
            WindowsAndDOS = 3,
        }

        public const uint FILE_ATTRIBUTE_DIRECTORY = 0x10000000;

        public ulong DirectoryFileReferenceNumber { get; private set; }
        public ulong CreationTime { get; private set; }
        public ulong LastWriteTime { get; private set; }
        public ulong LastAccessTime { get; private set; }
        public ulong DataSize { get; set; }
        public uint FileAttributes { get; private set; }
        public NameTypeEnum NameType { get; private set; }
        public string Name { get; private set; }

        public AttributeFileName(ReadOnlySpan<byte> buffer)
        {
            if (buffer.Length < 0x42 || buffer.Length < 0x42 + buffer[0x40] * 2)
            {
                throw new ArgumentException(Res.InvalidAttributeFileName);
            }

            DirectoryFileReferenceNumber = BitConverter.ToUInt64(buffer.Slice(0x00, 8));
            CreationTime = BitConverter.ToUInt64(buffer.Slice(0x08, 8));
            LastWriteTime = BitConverter.ToUInt64(buffer.Slice(0x10, 8));
            LastAccessTime = BitConverter.ToUInt64(buffer.Slice(0x20, 8));
            DataSize = BitConverter.ToUInt64(buffer.Slice(0x30, 8));
            FileAttributes = BitConverter.ToUInt32(buffer.Slice(0x38, 4));
            NameType = (NameTypeEnum)buffer[0x41];
            Name = Encoding.Unicode.GetString(buffer.Slice(0x42, buffer[0x40] * 2));
        }

        /// <summary>
        /// A directory name made for a directory whose own record was not found.
        /// </summary>
        public AttributeFileName(string name, ulong directoryFileReferenceNumber)
        {
            Name = name;
            DirectoryFileReferenceNumber = directoryFileReferenceNumber;
            FileAttributes = FILE_ATTRIBUTE_DIRECTORY;
            NameType = NameTypeEnum.Windows;
        }

        /// <summary>
        /// Hidden (0x2) and system (0x4) both set.
        /// </summary>
        public bool IsSystemAndHidden() => (FileAttributes & 0x0006) == 0x0006;

        /// <summary>
        /// True for the same name in the same directory, created at the same time.
        /// </summary>
        public bool CompareTo(AttributeFileName other)
        {
            return string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase)
                && DirectoryFileReferenceNumber == other.DirectoryFileReferenceNumber
                && CreationTime == other.CreationTime;
        }
    }
}
