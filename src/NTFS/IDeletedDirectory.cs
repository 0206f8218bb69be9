/*
 * An NTFS deleted-directory node with an optional reference number and its file name attribute. It
 * grows its tree by adding deleted subdirectories and files built from file record headers, file
 * name attributes, index root attributes and index allocation attributes. It looks nodes up by
 * reference number, optionally bounded by minimum and maximum times, and can update an existing
 * node.
 */
using System.Collections.Generic;
using WinFileSearch.Interfaces;

namespace WinFileSearch.NTFS;

internal interface IDeletedDirectory : IDirectory, Interfaces.IDeletedDirectory
{
    public ulong? ReferenceNumber { get; }
    public AttributeFileName DirectoryEntryName { get; }

    /// <summary>
    /// Besides the header and attributes, it takes the tree root explicitly, along with a flag
    /// telling whether the attribute is in use.
    /// </summary>
    public IDeletedDirectory AddDeletedSubDirectory(IPartition partition, FileRecordHeader directoryHeader, AttributeFileName directoryName, AttributeIndexRoot directoryIndexRoot, IReadOnlyList<AttributeIndexAllocation> directoryIndexAllocations, IDeletedDirectory root, bool isAttributeInUse);
    public IDeletedDirectory? FindDirectoryByReferenceNumber(ulong referenceNumber);
    /// <summary>
    /// minTime and maxTime are optional ulong values, while the reference number is required.
    /// </summary>
    public IDeletedDirectory? FindDeletedDirectory(ulong referenceNumber, ulong? minTime, ulong? maxTime);
    public IDeletedFile AddDeletedFile(IPartition partition, FileRecordHeader fileHeader, AttributeFileName fileName, bool isAttributeInUse);
    /// <summary>
    /// Takes the same header and index attributes as AddDeletedSubDirectory, but no name and no
    /// root.
    /// </summary>
    public void Update(IPartition partition, FileRecordHeader directoryHeader, AttributeIndexRoot directoryIndexRoot, IReadOnlyList<AttributeIndexAllocation> directoryIndexAllocations, bool isAttributeInUse);
}
