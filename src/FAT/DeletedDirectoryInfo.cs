/*
 * Models one directory recovered from a FAT-family directory tree and builds the tree beneath it.
 * LoadContents asks the boot sector's parameter block to read this directory's entries from its
 * first cluster, then checks each entry's clusters with that parameter block before wrapping it.
 * Accepted subdirectories become child DeletedDirectoryInfo objects that load recursively, other
 * accepted entries become DeletedFileInfo objects, and rejected entries are logged and flagged
 * invalid. Progress and cancellation are checked after every entry through a shared
 * LoadingProgress and scanner. Name, full path and dates come from the wrapped entry and the
 * parent chain.
 */
using System.ComponentModel;
using System.IO;

using Microsoft.Extensions.Logging;

using WinFileSearch.Interfaces;
using WinFileSearch.Models;
using WinFileSearch.Properties;
using WinFileSearch.Requests;

namespace WinFileSearch.FAT
{
    internal class DeletedDirectoryInfo : IDeletedDirectory
    {
        /// <summary>
        /// Raised only for the first item added to an empty folder, so a listener learns the folder
        /// has contents without getting one call per entry.
        /// </summary>
        public IDirectory.AddContentsEventHandler? OnContentAdded { get; set; }

        /// <summary>
        /// Directory entry that represents this folder.
        /// </summary>
        public IDirectoryEntry DirectoryEntry { get; private set; }

        /// <summary>
        /// Order in directory region of FAT12/FAT16 that represent this folder.
        /// This value should always be greater than 0.
        /// </summary>
        public int DirectoryRecordIndex { get; private set; }

        #region IDirectory
        /// <summary>
        /// The folder counts as in use only while the entry is both marked used and still valid,
        /// and LoadContents clears validity when reading fails.
        /// </summary>
        bool IDirectory.IsInUse => DirectoryEntry.IsUsed && DirectoryEntry.IsValid;

        DateTime IDirectory.CreationTime
        {
            get
            {
                // A null name falls back to 1 January 1980, the earliest date a FAT timestamp can
                // hold, instead of reading the entry's date fields.
                if (DirectoryEntry.Name == null)
                    return new DateTime(1980, 1, 1);

                return DirectoryEntry.GetCreateDateTime();
            }
        }

        /// <summary>
        /// As with the creation time, a null entry name yields no value here and in LastAccessTime.
        /// </summary>
        DateTime? IDirectory.LastWriteTime
        {
            get
            {
                if (DirectoryEntry.Name == null)
                    return null;

                return DirectoryEntry.GetLastModifiedDateTime();
            }
        }

        DateTime? IDirectory.LastAccessTime
        {
            get
            {
                if (DirectoryEntry.Name == null)
                    return null;

                return DirectoryEntry.GetLastAccessDateTime();
            }
        }

        public IDirectory Root { get; protected set; }

        public IDirectory Parent { get; protected set; }

        /// <summary>
        /// Contents in this folder that are loaded by <see cref="LoadContents"/>
        /// </summary>
        protected List<IDeletedDirectory> SubDirectories = new();
        /// <summary>
        /// Both lists only grow, as LoadContents accepts entries, and they back GetDirectories,
        /// GetFiles and HasContents.
        /// </summary>
        protected List<IDeletedFile> Files = new();

        /// <summary>
        /// Holds every entry read for this folder, including the dot entries and rejected ones, and
        /// stays null until a read succeeds.
        /// </summary>
        public IReadOnlyList<IDirectoryEntry> DirectoryEntries { get; private set; }
        #endregion
        public IPartition Partition { get; init; }

        public DeletedDirectoryInfo(IPartition partition, IDirectoryEntry directoryEntry, int directoryRecordIndex, IDirectory root, IDeletedDirectory parent)
        {
            Partition = partition;
            DirectoryEntry = directoryEntry;
            DirectoryRecordIndex = directoryRecordIndex;
            Root = root;
            Parent = parent;

            // If a name was not provided via a long name on the directory entry, assign the name as "Directory #" plus the directory record index.
            Name = !string.IsNullOrEmpty(DirectoryEntry.Name) ? DirectoryEntry.Name : "Directory #" + DirectoryRecordIndex.ToString();

            // The raw attribute byte is cast directly, so FAT attribute bits land on the
            // FileAttributes flags of the same value; for example, 0x10 becomes Directory.
            Attributes = (FileAttributes)DirectoryEntry.Attribute;
        }

        public FileAttributes Attributes { get; private set; }

        string IDirectory.FullName
        {
            get
            {
                var name = ((IDirectory)this).Name;
                // Walks up the parent chain and prepends each ancestor's name with a backslash; a
                // parent named "\" adds only the separator, so Docs under Work under the root
                // gives \Work\Docs.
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

        public string Name { get; set; }

        IReadOnlyDictionary<string, string> IDirectory.GetProperties()
        {
            // Reads the dates straight from the entry, bypassing the null-name fallbacks that the
            // date properties apply.
            var dictionary = new Dictionary<string, string>
            {
                { "Attributes", DirectoryEntry.Attribute.ToString() },
                { "CreateDateTime", DirectoryEntry.GetCreateDateTime().ToString() },
                { "LastAccessDateTime", DirectoryEntry.GetLastAccessDateTime().ToString() },
                { "LastModifiedDateTime", DirectoryEntry.GetLastModifiedDateTime().ToString() },
                { "Name", Name },
                { "FullName", ((IDirectory)this).FullName },
                { "ParentName", Parent?.Name },
                { "RootName", Root?.Name },
                { "IsInUse", ((IDirectory)this).IsInUse.ToString() },
            };
            return dictionary;
        }

        #region IDirectory
        IReadOnlyList<IDirectory> IDirectory.GetDirectories()
        {
            return SubDirectories;
        }

        bool IDirectory.HasContents()
        {
            return (SubDirectories.Count > 0) || (Files.Count > 0);
        }

        /// <summary>
        /// Builds the subtree depth-first. recordIndex numbers accepted folders and files together
        /// from 1 in read order, and it feeds only the fallback names.
        /// </summary>
        public void LoadContents(DeviceScanner scanner, FatPartitionInfoBase partition, DoWorkEventArgs e, IPartitionStream partitionStream, BootSector bootSector, LoadingProgress loadingProgress)
        {
            int recordIndex = 1;
            try
            {
                // Reading starts at this entry's first cluster and reports into the shared
                // progress object.
                var contents = bootSector.BiosParameterBlock.ReadDirectoryEntries(partitionStream, bootSector, DirectoryEntry, DirectoryEntry.FirstCluster, loadingProgress);
                DirectoryEntries = contents;

                foreach (var content in contents)
                {
                    if (content.IsDirectory())
                    {
                        // The dot entries refer to this folder and its parent, so they are skipped
                        // to keep the walk from revisiting them.
                        if (content.Name != "." && content.Name != "..")
                        {
                            var validationResult = bootSector.BiosParameterBlock.ValidateCluster(content, loadingProgress);
                            // A rejected directory is logged at trace level with this folder's
                            // path and the cluster, then flagged invalid, so it stays in
                            // DirectoryEntries but never reaches SubDirectories.
                            if (validationResult == false)
                            {
                                App.Current.AddLogEntry(new(
                                        string.Format(Resources.ClusterAlreadyProcessed, ((IDirectory)this).FullName, content.FirstCluster), LogLevel.Trace)
                                    {
                                        Tag = scanner.Request.LocationName
                                    });

                                content.IsValid = false;
                            }
                            else
                            {
                                var subdirectory = new DeletedDirectoryInfo(partition, content, recordIndex++, Root, this);

                                SubDirectories.Add(subdirectory);

                                // Fires only when this subdirectory is the folder's first item of
                                // any kind.
                                if ((SubDirectories.Count == 1) && (Files.Count == 0))
                                    OnContentAdded?.Invoke(this, new AddDirectoryEventArgs(subdirectory));

                                // The child loads fully before the next sibling is read, so the
                                // tree is built depth-first on the call stack.
                                subdirectory.LoadContents(scanner, partition, e, partitionStream, bootSector, loadingProgress);
                            }
                        }
                    }
                    else
                    {
                        // A file has all of its clusters checked, not just the first, before it is
                        // accepted.
                        var validationResult = bootSector.BiosParameterBlock.ValidateAllClusters(content, loadingProgress);
                        if (validationResult == false)
                        {
                            App.Current.AddLogEntry(new(
                                    string.Format(Resources.ClusterAlreadyProcessed, ((IDirectory)this).FullName, content.FirstCluster), LogLevel.Trace)
                                {
                                    Tag = scanner.Request.LocationName
                                });

                            content.IsValid = false;
                        }
                        else
                        {
                            var file = new DeletedFileInfo(partition, content, recordIndex++, Root, this);

                            Files.Add(file);

                            if ((SubDirectories.Count == 0) && (Files.Count == 1))
                                OnContentAdded?.Invoke(this, new AddFileEventArgs(file));
                        }
                    }

                    // Progress is reported only when CalculatePermillage returns true. The
                    // permillage divided by 10 gives the percentage, and the raw value travels in
                    // the request.
                    if (loadingProgress.CalculatePermillage())
                        scanner.ReportProgress(
                            loadingProgress.Permillage / 10, //0 - 100
                            new UpdateProgressRequest(loadingProgress.Permillage));

                    // A cancelled scan stops after each entry, and each folder up the tree stops
                    // in turn.
                    if (scanner.CancellationPending)
                    {
                        e.Cancel = true;
                        break;
                    }
                }
            }
            catch (FatException)
            {
                // A FatException flags this folder invalid with no log entry, while any other
                // exception is also logged as an error; items added before the failure are kept.
                DirectoryEntry.IsValid = false;
            }
            catch (Exception ex)
            {
                DirectoryEntry.IsValid = false;

                App.Current.AddLogEntry(new(ex.Message, LogLevel.Error) { Tag = scanner.Request.LocationName });
            }
        }

        IReadOnlyList<IDirectory> IDirectory.GetDirectories(string searchPattern, SearchOption searchOption)
        {
            // Only the match-all, top-level query is supported, and any other pattern or option
            // throws NotSupportedException.
            if (searchPattern == "*" && searchOption == SearchOption.TopDirectoryOnly)
                return ((IDirectory)this).GetDirectories();

            throw new NotSupportedException();
        }

        IReadOnlyList<IFile> IDirectory.GetFiles()
        {
            return Files;
        }

        IReadOnlyList<IFile> IDirectory.GetFiles(string searchPattern, SearchOption searchOption)
        {
            // Ignores both the pattern and the search option and returns only the direct files.
            return Files;
        }
        #endregion
    }
}
