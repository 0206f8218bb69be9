/*
 * Models a directory, possibly deleted, as a node of an in-memory tree built from NTFS index
 * entries. Update takes the directory's file record header, index root and index allocations, and
 * turns each named entry into a child directory or file node. AddDeletedSubDirectory and
 * AddDeletedFile attach records found elsewhere. FindDirectoryByReferenceNumber and
 * FindDeletedDirectory search the tree depth first. A node's in-use flag is the AND of its
 * parent's flag when it was created and every flag later passed to it. OnContentAdded fires when
 * one of the two Add methods gives an empty node its first child.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using WinFileSearch.Interfaces;
using WinFileSearch.Models;

namespace WinFileSearch.NTFS
{
    internal class DeletedDirectoryInfo : IDeletedDirectory
    {
        public DirectoryEntry DirectoryEntry { get; private set; }                                          // File Name & MFT reference
        /// <summary>
        /// One-based position among its siblings, set by whoever creates the node. It also names
        /// the directory when the entry has no file name.
        /// </summary>
        public int DirectoryRecordIndex { get; private set; }                                               // Sequence number in the directory records
        public FileRecordHeader? DirectoryHeader { get; set; }                                              // File Name Attribute content
        public AttributeIndexRoot? DirectoryIndexRoot { get; private set; }
        public IReadOnlyList<AttributeIndexAllocation> DirectoryIndexAllocations { get; private set; }

        ulong? IDeletedDirectory.ReferenceNumber => DirectoryEntry.FileReferenceNumber;                     // FileReferenceNumber is the index in the MFT table

        /// <summary>
        /// Times are FILETIME values from the file name attribute, converted to local time. Without
        /// a name, creation time falls back to a fixed default and the other two times are null.
        /// Convert.ToInt64 throws OverflowException for a stored value above long.MaxValue.
        /// </summary>
        DateTime IDirectory.CreationTime => (DirectoryEntry.Name != null ? DateTime.FromFileTime(Convert.ToInt64(DirectoryEntry.Name.CreationTime)) : new DateTime(1980, 1, 1));
        DateTime? IDirectory.LastWriteTime => (DirectoryEntry.Name != null ? DateTime.FromFileTime(Convert.ToInt64(DirectoryEntry.Name.LastWriteTime)) : null);
        DateTime? IDirectory.LastAccessTime => (DirectoryEntry.Name != null ? DateTime.FromFileTime(Convert.ToInt64(DirectoryEntry.Name.LastAccessTime)) : null);

        public bool IsInUse { get; private set; }                                                       // Still used (not yet deleted?)
        /// <summary>
        /// The interface reports in use only when the stored flag is set and the header's IN_USE
        /// bit is set. With no header the masked value is null, the comparison is false, and so is
        /// the result.
        /// </summary>
        bool IDirectory.IsInUse => (IsInUse && ((DirectoryHeader?.Flags & (int)FileRecordFlag.IN_USE) == (int)FileRecordFlag.IN_USE));

        public IDirectory? Root { get; protected set; }
        public IDirectory? Parent { get; protected set; }
        public IPartition Partition { get; init; }
        public IDirectory.AddContentsEventHandler? OnContentAdded { get; set; }

        /// <summary>
        /// Caches FindDeletedDirectory results by reference number. A repeated lookup returns the
        /// same node, and a child already matched to one number is not handed out again for
        /// another.
        /// </summary>
        private readonly Dictionary<ulong, IDeletedDirectory> _DeletedDirectories = new();

        /// <summary>
        /// Filled both by Update from index entries and by the Add methods. GetDirectories and
        /// GetFiles return these lists directly.
        /// </summary>
        protected List<IDeletedDirectory> SubDirectories = new();
        protected List<IDeletedFile> Files = new();

        #region Constructor

        /// <summary>
        /// Starts with no header, no index root and an empty allocation list; Update fills those
        /// and the children.
        /// </summary>
        public DeletedDirectoryInfo(IPartition partition, DirectoryEntry directoryEntry, int directoryRecordIndex, IDeletedDirectory? root, IDeletedDirectory? parent, bool isInUse)
        {
            Partition = partition;
            DirectoryEntry = directoryEntry;
            DirectoryRecordIndex = directoryRecordIndex;
            DirectoryIndexAllocations = new List<AttributeIndexAllocation>();
            Root = root;
            Parent = parent;
            IsInUse = isInUse;
        }

        #endregion

        #region IDeletedDirectory

        FileAttributes IDirectory.Attributes
        {
            get
            {
                var name = DirectoryEntry.Name;

                // Casts the stored attribute bits straight to FileAttributes. With no file name
                // the result is None.
                return name == null ? FileAttributes.None : (FileAttributes)(int)name.FileAttributes;
            }
        }

        string IDirectory.FullName
        {
            get
            {
                var fullName = ((IDirectory)this).Name;
                var parent = Parent;
                // Prefixes each ancestor's name while walking up Parent links. A parent named \
                // adds only the separator. For example, "a" under "Docs" under a root named \
                // becomes \Docs\a.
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
        /// Falls back to a numbered name such as Directory #3 when the entry carries no file name.
        /// </summary>
        string IDirectory.Name => DirectoryEntry.Name?.Name ?? $"Directory #{DirectoryRecordIndex}";

        IReadOnlyDictionary<string, string?> IDirectory.GetProperties()
        {
            // All values are display strings. The two times are the raw FILETIME numbers, not
            // converted dates. ParentName and RootName are null when the link is missing.
            var properties = new Dictionary<string, string?>
            {
                { "Attributes", ((IDirectory)this).Attributes.ToString("G") },
                { "LastAccessTime", DirectoryEntry.Name?.LastAccessTime.ToString() },
                { "LastWriteTime", DirectoryEntry.Name?.LastWriteTime.ToString() },
                { "DirectoryRefNumber", ((IDeletedDirectory) this).ReferenceNumber.ToString() },
                { "Name", ((IDirectory)this).Name },
                { "FullName", ((IDirectory)this).FullName },
                { "ParentName", ((IDirectory?)Parent)?.Name },
                { "RootName", ((IDirectory?)Root)?.Name },

                { "IsInUse", ((IDirectory)this).IsInUse.ToString() },
            };

            return properties;
        }

        IReadOnlyList<IDirectory> IDirectory.GetDirectories()
        {
            return SubDirectories;
        }

        IDeletedDirectory IDeletedDirectory.AddDeletedSubDirectory(IPartition partition, FileRecordHeader directoryHeader, AttributeFileName directoryName, AttributeIndexRoot directoryIndexRoot, IReadOnlyList<AttributeIndexAllocation> directoryIndexAllocations, IDeletedDirectory? root, bool isInUse)
        {
            // The new node is numbered after the existing subdirectories, and its in-use flag is
            // this node's flag ANDed with the caller's. Update loads its header and index entries,
            // so its own children exist before it is added here.
            IDeletedDirectory subDirectory = new DeletedDirectoryInfo(partition, new DirectoryEntry(directoryName), SubDirectories.Count + 1, root, this, (IsInUse & isInUse));
            subDirectory.Update(partition, directoryHeader, directoryIndexRoot, directoryIndexAllocations, (IsInUse & isInUse));
            SubDirectories.Add(subDirectory);

            // Fires only when this node goes from empty to one child, so listeners hear about the
            // first content once, not about every addition.
            if ((SubDirectories.Count == 1) && (Files.Count == 0))
                OnContentAdded?.Invoke(this, new AddDirectoryEventArgs(subDirectory));

            return subDirectory;
        }

        public IDeletedDirectory? FindDirectoryByReferenceNumber(ulong referenceNumber)
        {
            // Depth-first search: checks this node, then each subdirectory subtree in list order,
            // and returns the first match or null.
            if (referenceNumber == DirectoryEntry.FileReferenceNumber)
                return this;

            foreach (var subDirectory in SubDirectories)
            {
                var directory = subDirectory.FindDirectoryByReferenceNumber(referenceNumber);
                if (directory is not null)
                    return directory;
            }

            return null;
        }

        public IDeletedDirectory? FindDeletedDirectory(ulong referenceNumber, ulong? minTime, ulong? maxTime)
        {
            // A number seen before returns its cached node at once, with no time check.
            if (_DeletedDirectories.TryGetValue(referenceNumber, out var deletedDirectory))
                return deletedDirectory;

            if (minTime.HasValue && maxTime.HasValue)
            {
                foreach (var dir in SubDirectories)
                {
                    // Candidates are direct children whose reference number is 0; a null number
                    // does not match. A child already cached under any number is skipped.
                    if ((dir.ReferenceNumber == 0) && !_DeletedDirectories.Values.Contains(dir))
                    {
                        // With a time window, a child matches only if it was created no later than
                        // minTime and last written no earlier than maxTime; a child outside the
                        // window is passed over.
                        if (dir.DirectoryEntryName?.CreationTime <= minTime.Value &&
                            dir.DirectoryEntryName?.LastWriteTime >= maxTime.Value)
                        {
                            _DeletedDirectories.Add(referenceNumber, dir);
                            return dir;
                        }
                    }
                }

                // Only when no direct child matches does the search recurse into each child in
                // order. The hit is cached at this level too, so every node on the path remembers
                // it.
                foreach (var dir in SubDirectories)
                {
                    deletedDirectory = dir.FindDeletedDirectory(referenceNumber, minTime, maxTime);
                    if (deletedDirectory is not null)
                    {
                        _DeletedDirectories.Add(referenceNumber, deletedDirectory);
                        return deletedDirectory;
                    }
                }
            }
            else
            {
                // When either bound is null, the first unclaimed child with reference number 0 is
                // taken without any time check.
                foreach (var dir in SubDirectories)
                {
                    if ((dir.ReferenceNumber == 0) && !_DeletedDirectories.Values.Contains(dir))
                    {
                        _DeletedDirectories.Add(referenceNumber, dir);
                        return dir;
                    }
                }

                foreach (var dir in SubDirectories)
                {
                    // The recursion also passes null bounds, so deeper levels skip the time check
                    // as well.
                    deletedDirectory = dir.FindDeletedDirectory(referenceNumber, null, null);
                    if (deletedDirectory is not null)
                    {
                        _DeletedDirectories.Add(referenceNumber, deletedDirectory);
                        return deletedDirectory;
                    }
                }
            }

            // Null when neither the cache, the direct children nor any subtree yields a match.
            return null;
        }

        IDeletedFile IDeletedDirectory.AddDeletedFile(IPartition partition, FileRecordHeader fileHeader, AttributeFileName fileName, bool isInUse)
        {
            // A file whose name attribute compares equal to an existing one, using CompareTo's
            // bool result, updates that entry instead of adding a duplicate. Its in-use flag can
            // then only drop.
            foreach (var file in Files)
            {
                if (fileName.CompareTo(file.DirectoryEntryName!))
                {
                    file.Update(fileHeader, (IsInUse & isInUse));
                    return file;
                }
            }

            // New files are numbered after the existing ones and share this node's Root, with this
            // node as parent.
            IDeletedFile deletedFile = new DeletedFileInfo(partition, new DirectoryEntry(fileName), Files.Count + 1, Root!, this, (IsInUse & isInUse));
            deletedFile.Update(fileHeader, (IsInUse & isInUse));
            Files.Add(deletedFile);

            // Mirrors the subdirectory case: the event fires only for the first content of an
            // empty node.
            if ((SubDirectories.Count == 0) && (Files.Count == 1))
                OnContentAdded?.Invoke(this, new AddFileEventArgs(deletedFile));

            return deletedFile;
        }

        IReadOnlyList<IDirectory> IDirectory.GetDirectories(string searchPattern, SearchOption searchOption)
        {
            // Only the pattern "*" with TopDirectoryOnly is handled, returning the direct
            // subdirectories. Any other combination throws NotImplementedException.
            if (searchPattern == "*")
            {
                if (searchOption == SearchOption.TopDirectoryOnly)
                    return ((IDirectory)this).GetDirectories();
            }

            throw new NotImplementedException();
        }

        IReadOnlyList<IFile> IDirectory.GetFiles() => Files;

        /// <summary>
        /// Ignores both the pattern and the option, and returns only the direct files.
        /// </summary>
        IReadOnlyList<IFile> IDirectory.GetFiles(string searchPattern, SearchOption searchOption) => Files;

        AttributeFileName? IDeletedDirectory.DirectoryEntryName => DirectoryEntry.Name;

        public bool HasContents() => (SubDirectories.Count > 0) || (Files.Count > 0);

        void IDeletedDirectory.Update(IPartition partition, FileRecordHeader directoryHeader, AttributeIndexRoot? directoryIndexRoot, IReadOnlyList<AttributeIndexAllocation> directoryIndexAllocations, bool isInUse)
        {
            // Replaces the header, index root and allocations. The new in-use flag is ANDed in, so
            // repeated updates can lower it but never raise it.
            DirectoryIndexAllocations = directoryIndexAllocations;
            DirectoryIndexRoot = directoryIndexRoot;
            DirectoryHeader = directoryHeader;
            IsInUse &= isInUse;

            // Numbers the children found here from 1, counting on across root and allocation
            // entries. Children are appended to the existing lists rather than replacing them.
            int recordIndex = 1;

            // Index Root
            if (DirectoryIndexRoot != null)
            {
                // Entries without a name are skipped and the rest are sorted by name. Directories
                // become child nodes with this node as both root and parent. Other entries become
                // files unless they are both system and hidden.
                foreach (var e in DirectoryIndexRoot.DirectoryIndex.DirectoryEntries
                    .Where(e => !string.IsNullOrEmpty(e.Name?.Name))
                    .OrderBy(e => e.Name?.Name))
                {
                    if (e.IsDirectory())
                        SubDirectories.Add(new DeletedDirectoryInfo(partition, e, recordIndex++, this, this, IsInUse));
                    else if (!e.IsSystemAndHidden())
                        Files.Add(new DeletedFileInfo(partition, e, recordIndex++, this, this, IsInUse));
                }
            }

            // Index Allocation
            foreach (var e in DirectoryIndexAllocations.SelectMany(a => a.DirectoryIndex.DirectoryEntries)
                .Where(e => !string.IsNullOrEmpty(e.Name?.Name))
                .OrderBy(e => e.Name?.Name))
            {
                // Entries from all allocation blocks are merged and sorted as one list, then added
                // after the root entries. Sorting therefore holds only within each source, and
                // nothing checks against entries already added from the root.
                if (e.IsDirectory())
                    SubDirectories.Add(new DeletedDirectoryInfo(partition, e, recordIndex++, this, this, IsInUse));
                else if (!e.IsSystemAndHidden())
                    Files.Add(new DeletedFileInfo(partition, e, recordIndex++, this, this, IsInUse));
            }
        }
        #endregion
    }
}
