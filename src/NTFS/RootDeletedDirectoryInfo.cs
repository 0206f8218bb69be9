using System.Collections.Generic;
using System.Linq;
using WinFileSearch.Interfaces;
using Res = WinFileSearch.Properties.Resources;

namespace WinFileSearch.NTFS
{
    /// <summary>
    /// The root directory of a rebuilt NTFS tree, read from a record named ".". Other root records
    /// found later are kept as candidates whose subdirectories are listed with its own.
    /// </summary>
    internal class RootDeletedDirectoryInfo : DeletedDirectoryInfo, IDeletedDirectory
    {
        private readonly List<RootDeletedDirectoryInfo> _AlternativeCandidates = new();

        /// <summary>
        /// The root is its own parent, so its $FILE_NAME holds its own reference.
        /// </summary>
        public ulong? ReferenceNumber => DirectoryEntry.FileReferenceNumber;

        public RootDeletedDirectoryInfo(NtfsPartitionInfoBase partition, FileRecordHeader fileRecordHeader, AttributeFileName attributeFileName,
            AttributeIndexRoot? indexRoot, List<AttributeIndexAllocation> indexAllocations, bool isInUse)
            : base(partition, new DirectoryEntry(attributeFileName, attributeFileName.DirectoryFileReferenceNumber), 1, null, null, isInUse)
        {
            Root = this;
            ((IDeletedDirectory)this).Update(partition, fileRecordHeader, indexRoot, indexAllocations, isInUse);
        }

        string IDirectory.Name => "\\";

        public void AddCandidate(RootDeletedDirectoryInfo candidate)
        {
            _AlternativeCandidates.Add(candidate);
        }

        IReadOnlyList<IDirectory> IDirectory.GetDirectories()
        {
            return SubDirectories.Union(_AlternativeCandidates.SelectMany(c => c.SubDirectories)).ToList();
        }

        /// <summary>
        /// Makes a directory under the root for files whose parent directory was not found; it is
        /// named after the parent's record number and found again by its reference.
        /// </summary>
        public IDeletedDirectory RecreateDeletedSubDirectory(ulong referenceNumber, NtfsPartitionInfoBase partition)
        {
            var name = new AttributeFileName(string.Format(Res.NTFS_DeletedDirectoryNameFormat, referenceNumber & 0x0000FFFFFFFFFFFF), DirectoryEntry.FileReferenceNumber ?? 0);
            var subDirectory = new DeletedDirectoryInfo(partition, new DirectoryEntry(name, referenceNumber), SubDirectories.Count + 1, this, this, false);
            SubDirectories.Add(subDirectory);
            return subDirectory;
        }
    }
}
