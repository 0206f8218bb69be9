/*
 * Represents one file, possibly deleted, found in a directory's index, as a leaf of the
 * DeletedDirectoryInfo tree. Name, times and attributes come from the entry's file name attribute.
 * Length and the in-use check need the file record header that Update sets later. Copying is
 * handed to the owning partition.
 */
using System;
using System.IO;
using WinFileSearch.Interfaces;

namespace WinFileSearch.NTFS
{
    internal class DeletedFileInfo : IDeletedFile
    {
        public DirectoryEntry DirectoryEntry { get; private set; }      // File Name & MFT reference
        /// <summary>
        /// One-based position among its sibling files; it names the file as File #n when the entry
        /// has no file name.
        /// </summary>
        public int DirectoryRecordIndex { get; private set; }
        public FileRecordHeader? FileHeader { get; set; }               // File Name Attribute content

        ulong? IDeletedFile.ReferenceNumber => DirectoryEntry.FileReferenceNumber;          // FileReferenceNumber is the index in the MFT table

        public bool IsInUse { get; private set; }                                           // Still used (not yet deleted?)
        /// <summary>
        /// True only when the stored flag is set and the header has the IN_USE bit. Before Update
        /// supplies a header, the result is false.
        /// </summary>
        bool IFile.IsInUse => (IsInUse && ((FileHeader?.Flags & (int)FileRecordFlag.IN_USE) == (int)FileRecordFlag.IN_USE));

        public IDirectory? Root { get; protected set; }
        public IDirectory? Parent { get; protected set; }

        string IFile.Name => DirectoryEntry.Name?.Name ?? $"File #{DirectoryRecordIndex}";

        /// <summary>
        /// Builds the path by prefixing ancestor names up the Parent chain. A parent named \
        /// contributes just the separator, so "x.txt" under "Docs" under \ gives \Docs\x.txt.
        /// </summary>
        string IFile.FullName
        {
            get
            {
                var fullName = ((IFile)this).Name;
                var parent = Parent;
                while (parent != null)
                {
                    if (parent.Name == "\\")
                        fullName = @"\" + fullName;
                    else
                        fullName = parent.Name + @"\" + fullName;
                    parent = parent.Parent;
                }

                return fullName;
            }
        }

        /// <summary>
        /// Times are FILETIME values converted to local time. A missing name gives a fixed default
        /// creation time and null for the other two times.
        /// </summary>
        DateTime IFile.CreationTime => (DirectoryEntry.Name != null ? DateTime.FromFileTime(Convert.ToInt64(DirectoryEntry.Name.CreationTime)) : new DateTime(1980, 1, 1));
        DateTime? IFile.LastWriteTime => (DirectoryEntry.Name != null ? DateTime.FromFileTime(Convert.ToInt64(DirectoryEntry.Name.LastWriteTime)) : null);
        DateTime? IFile.LastAccessTime => (DirectoryEntry.Name != null ? DateTime.FromFileTime(Convert.ToInt64(DirectoryEntry.Name.LastAccessTime)) : null);

        /// <summary>
        /// Length is 0 until Update supplies a header; after that it is whatever GetDataSize
        /// reports for that record.
        /// </summary>
        ulong IFile.Length => FileHeader?.GetDataSize() ?? 0UL;

        FileAttributes IFile.Attributes
        {
            get
            {
                var name = DirectoryEntry.Name;

                return name == null ? FileAttributes.None : (FileAttributes) ((int) name.FileAttributes);
            }
        }

        public IPartition Partition { get; private set; }

        public DeletedFileInfo(IPartition partition, DirectoryEntry directoryEntry, int directoryRecordIndex, IDirectory root, IDirectory parent, bool isInUse)
        {
            Partition = partition;
            DirectoryEntry = directoryEntry;
            DirectoryRecordIndex = directoryRecordIndex;
            Root = root;
            Parent = parent;
            IsInUse = isInUse;
        }

        #region IDeletedFile

        AttributeFileName? IDeletedFile.DirectoryEntryName => DirectoryEntry.Name;
        /// <summary>
        /// Copying is done by the partition, which reads from srcStream into targetStream.
        /// </summary>
        public void CopyTo(IPartitionStream srcStream, Stream targetStream) => Partition.CopyFile(this, srcStream, targetStream);

        void IDeletedFile.Update(FileRecordHeader fileHeader, bool isAttributeInUse)
        {
            FileHeader = fileHeader;
            // ANDing means a later update can clear the in-use flag but never set it again.
            IsInUse &= isAttributeInUse;
        }

        #endregion
    }
}
