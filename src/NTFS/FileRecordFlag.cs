namespace WinFileSearch.NTFS
{
    /// <summary>
    /// Flags of a file record header.
    /// </summary>
    internal enum FileRecordFlag
    {
        IN_USE = FileRecordHeaderBase.Flags_InUse,
    }

    /// <summary>
    /// Masks over the header's Flags field.
    /// </summary>
    internal static class FILE_RECORD_FLAGS
    {
        public const ushort FILE_FILE_NAME_INDEX_PRESENT = FileRecordHeaderBase.Flags_Directory;
    }
}
