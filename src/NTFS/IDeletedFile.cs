/*
 * An NTFS deleted file identified by an optional reference number and its file name attribute,
 * which can be updated from a file record header.
 */
namespace WinFileSearch.NTFS;

internal interface IDeletedFile : Interfaces.IDeletedFile, Interfaces.IFile
{
    public ulong? ReferenceNumber { get; }
    public AttributeFileName DirectoryEntryName { get; }

    public void Update(FileRecordHeader fileHeader, bool isAttributeInUse);
}
