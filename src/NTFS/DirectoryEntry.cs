namespace WinFileSearch.NTFS
{
    /// <summary>
    /// An entry of an NTFS directory: its $FILE_NAME and, when it comes from an index, the file
    /// reference of its record.
    /// </summary>
    internal class DirectoryEntry
    {
        public AttributeFileName? Name { get; private set; }

        /// <summary>
        /// 0 when the entry was made from a file record, whose own reference is not known.
        /// </summary>
        public ulong? FileReferenceNumber { get; private set; }

        public DirectoryEntry(AttributeFileName name) : this(name, 0)
        {
        }

        public DirectoryEntry(AttributeFileName name, ulong fileReferenceNumber)
        {
            Name = name;
            FileReferenceNumber = fileReferenceNumber;
        }

        public bool IsDirectory() => ((Name?.FileAttributes ?? 0) & AttributeFileName.FILE_ATTRIBUTE_DIRECTORY) != 0;

        public bool IsSystemAndHidden() => Name?.IsSystemAndHidden() ?? false;
    }
}
