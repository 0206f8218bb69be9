/*
 * Bundles a file record header with its file-name attribute and a flag for whether the entry is a
 * directory.
 */
namespace WinFileSearch.NTFS
{
    class AddRootFileHeaderRequest
    {
        public FileRecordHeader FileRecordHeader { get; init; }
        public AttributeFileName AttributeFileName { get; init; }
        public ulong ReferenceNumber { get; init; }
        public bool IsDirectory { get; init; }

        public int CurrentFileIndex { get; init; }

        /// <summary>
        /// ReferenceNumber and CurrentFileIndex stay 0 unless an object initializer sets them, and
        /// the collection groups requests by ReferenceNumber.
        /// </summary>
        public AddRootFileHeaderRequest(FileRecordHeader fileRecordHeader, AttributeFileName attributeFileName, bool isDirectory)
        {
            FileRecordHeader = fileRecordHeader;
            AttributeFileName = attributeFileName;
            IsDirectory = isDirectory;
        }
    }
}
