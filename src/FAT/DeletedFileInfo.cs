/*
 * Wraps one file entry found in a recovered FAT directory. Name, path, size, attributes and dates
 * come from that entry and from its chain of parent folders. Copying the file's data is handed to
 * the owning partition, which reads from the given source stream into the target stream.
 */
using System.IO;
using WinFileSearch.Interfaces;

namespace WinFileSearch.FAT
{
    internal class DeletedFileInfo : IDeletedFile
    {
        /// <summary>
        /// The directory entry for this file.
        /// </summary>
        public IDirectoryEntry DirectoryEntry { get; private set; }

        /// <summary>
        /// Order in directory region of FAT12/FAT16 that represent this file.
        /// This value should always be greater than 0.
        /// </summary>
        public int DirectoryRecordIndex { get; private set; }
        /// <summary>
        /// Unlike the directory wrapper, in-use status here ignores the entry's validity flag.
        /// </summary>
        bool IFile.IsInUse => DirectoryEntry.IsUsed;

        public IDirectory Root { get; protected set; }

        public IDirectory Parent { get; protected set; }

        public string Name { get; set; }

        public IPartition Partition { get; private set; }

        string IFile.FullName
        {
            get
            {
                var name = ((IFile)this).Name;
                // Builds the path the same way as for folders: each ancestor's name is prepended
                // with a backslash, and a parent named "\" adds only the separator, so a.txt in
                // Docs under the root gives \Docs\a.txt.
                for (var directoryRecord = Parent; directoryRecord != null; directoryRecord = directoryRecord.Parent)
                {
                    if (directoryRecord.Name == "\\")
                        name = "\\" + name;
                    else
                        name = directoryRecord.Name + "\\" + name;
                }
                return name;
            }
        }

        DateTime IFile.CreationTime
        {
            get
            {
                // A null name means the dates are not read: creation falls back to 1 January 1980,
                // and the write and access times become null.
                if (DirectoryEntry.Name == null)
                    return new DateTime(1980, 1, 1);

                return DirectoryEntry.GetCreateDateTime();
            }
        }

        DateTime? IFile.LastWriteTime
        {
            get
            {
                if (DirectoryEntry.Name == null)
                    return null;

                return DirectoryEntry.GetLastModifiedDateTime();
            }
        }

        DateTime? IFile.LastAccessTime
        {
            get
            {
                if (DirectoryEntry.Name == null)
                    return null;

                return DirectoryEntry.GetLastAccessDateTime();
            }
        }

        /// <summary>
        /// Length is the size recorded in the entry, not a measure of the clusters actually
        /// present.
        /// </summary>
        ulong IFile.Length => DirectoryEntry.FileSize;

        FileAttributes IFile.Attributes => (FileAttributes)DirectoryEntry.Attribute;

        public DeletedFileInfo(IPartition partition, IDirectoryEntry directoryEntry, int directoryRecordIndex, IDirectory root, IDeletedDirectory parent)
        {
            Partition = partition;
            DirectoryEntry = directoryEntry;
            DirectoryRecordIndex = directoryRecordIndex;
            Root = root;
            Parent = parent;

            // If a name was not provided via a long name on the directory entry, assign the name as "File #" plus the directory record index.
            Name = !string.IsNullOrEmpty(DirectoryEntry.Name) ? DirectoryEntry.Name : "File #" + DirectoryRecordIndex.ToString();
        }

        public void CopyTo(IPartitionStream srcStream, Stream targetStream)
        {
            // The copy is delegated to the partition, and this object supplies only itself as the
            // file to read.
            Partition.CopyFile(this, srcStream, targetStream);
        }
    }
}
