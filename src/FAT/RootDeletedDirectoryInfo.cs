/*
 * Builds the root directory of a FAT partition from its raw root directory entries. The
 * constructor walks the entries once: a volume label supplies the root's timestamps, and directory
 * and file entries that pass cluster validation are wrapped as DeletedDirectoryInfo or
 * DeletedFileInfo with ascending sequence numbers, while rejected ones are logged and flagged
 * invalid. Other root instances can be attached as alternative candidates, and their
 * subdirectories are merged into GetDirectories. LoadContents then reports each file and,
 * recursively, each valid subdirectory to the scanner as add requests, and stops early when
 * cancellation is pending.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using WinFileSearch.Interfaces;
using WinFileSearch.Models;
using WinFileSearch.Properties;
using WinFileSearch.Requests;

namespace WinFileSearch.FAT;

internal class RootDeletedDirectoryInfo : IDeletedDirectory
{
    bool IDirectory.IsInUse => true;

    public IPartition Partition { get; init; }

    public IReadOnlyList<IDirectoryEntry> RootDirectoryEntries { get; init; }

    /// <summary>
    /// Stays at 1980-01-01, the start of the FAT date range, unless a volume label entry supplies a
    /// creation time.
    /// </summary>
    public DateTime CreationTime { get; private set; } = new(1980, 1, 1);
    public DateTime? LastWriteTime { get; private set; }
    public DateTime? LastAccessTime { get; private set; }

    public IDirectory.AddContentsEventHandler OnContentAdded { get; set; }

    public List<IDeletedDirectory> SubDirectories { get; protected set; } = new();
    public List<IDeletedFile> Files { get; protected set; } = new();

    /// <summary>
    /// Other roots whose subdirectories are merged into this root's directory list by
    /// GetDirectories.
    /// </summary>
    protected List<RootDeletedDirectoryInfo> _AlternativeCandidates = new();

    public RootDeletedDirectoryInfo(string locationName, FatPartitionInfoBase partition, IReadOnlyList<IDirectoryEntry> rootDirectoryEntries, LoadingProgress loadingProgress)
    {
        Partition = partition;
        SubDirectories = new();
        RootDirectoryEntries = rootDirectoryEntries;
        // Only accepted entries take a number; for a valid directory A, a rejected file B and a
        // valid file C, A gets 1 and C gets 2.
        int sequenceNumber = 1;
        // Used entries come first and then all entries are sorted by name, so used entries are
        // validated and numbered before unused ones.
        foreach (var entry in RootDirectoryEntries.OrderBy(e => e.IsUsed ? 0 : 1).ThenBy(e => e.Name))
        {
            // If several volume label entries exist, the last one in this order sets the
            // timestamps.
            if (entry.IsVolumeLabel())
            {
                CreationTime = entry.GetCreateDateTime();
                LastAccessTime = entry.GetLastAccessDateTime();
                LastWriteTime = entry.GetLastModifiedDateTime();
            }
            else if (entry.IsDirectory())
            {
                // Directories are checked with ValidateCluster and files with ValidateAllClusters;
                // on failure the entry is logged at trace level and marked invalid rather than
                // added.
                if (!partition.BootSector.BiosParameterBlock.ValidateCluster(entry, loadingProgress))
                {
                    // Already handled.
                    App.Current.AddLogEntry(new(string.Format(Resources.ClusterAlreadyProcessed, (this as IDirectory).FullName, entry.FirstCluster), LogLevel.Trace) { Tag = locationName });
                    entry.IsValid = false;
                }
                else
                {
                    // Add only a valid entry.
                    var subDirectory = new DeletedDirectoryInfo(partition, entry, sequenceNumber++, this, this);
                    SubDirectories.Add(subDirectory);
                }
            }
            else if (entry.IsFile())
            {
                if (!partition.BootSector.BiosParameterBlock.ValidateAllClusters(entry, loadingProgress))
                {
                    // Already handled.
                    App.Current.AddLogEntry(new(string.Format(Resources.ClusterAlreadyProcessed, (this as IDirectory).FullName, entry.FirstCluster), LogLevel.Trace) { Tag = locationName });
                    entry.IsValid = false;
                }
                else
                {
                    // Add only a valid entry.
                    var deletedFile = new DeletedFileInfo(partition, entry, sequenceNumber++, this, this);
                    Files.Add(deletedFile);
                }
            }
        }
    }

    public void AddCandidate(RootDeletedDirectoryInfo candidate)
    {
        _AlternativeCandidates.Add(candidate);
    }

    #region IDirectory
    /// <summary>
    /// The root reports itself as a directory named "\\" with that same full name, a null parent
    /// and itself as root.
    /// </summary>
    FileAttributes IDirectory.Attributes => FileAttributes.Directory;
    string IDirectory.FullName => "\\";
    string IDirectory.Name => "\\";

    IDirectory IDirectory.Parent => null!;

    IDirectory IDirectory.Root => this;

    IReadOnlyDictionary<string, string> IDirectory.GetProperties() => new Dictionary<string, string>
    {
        { "EntryCount", SubDirectories.Count.ToString() },
    };

    IReadOnlyList<IDirectory> IDirectory.GetDirectories()
    {
        // With candidates present, their subdirectories are merged after this root's own, and
        // Union drops repeats; if they add nothing, the own list is returned as it is.
        if (_AlternativeCandidates.Count > 0)
        {
            var candidateList = _AlternativeCandidates.SelectMany(a => a.SubDirectories);
            if (candidateList.Any())
            {
                return SubDirectories.Union(candidateList).ToList();
            }
        }

        return SubDirectories;
    }

    /// <summary>
    /// Reports every file first, with its 1-based position, then handles the subdirectories in list
    /// order.
    /// </summary>
    public void LoadContents(DeviceScanner scanner, FatPartitionInfoBase partition, DoWorkEventArgs e, IPartitionStream partitionStream, BootSector bootSector, LoadingProgress loadingProgress)
    {
        // Enumerate files.
        for (int i = 0; i < Files.Count; i++)
        {
            var deletedFile = Files[i];
            // Permillage divided by 10 gives a whole percent, so 457 per thousand is reported as
            // 45.
            scanner.ReportProgress(loadingProgress.Permillage / 10, new AddDeletedFileRequest(scanner.Request, deletedFile, i + 1));
        }

        // Scan directories recursively.
        foreach (var subDirectory in SubDirectories)
        {
            // Only DeletedDirectoryInfo entries are recursed into and checked for cancellation;
            // any other subdirectory is reported straight away.
            if (subDirectory is DeletedDirectoryInfo info)
            {
                // All sub-directories.
                if (info.DirectoryEntry.IsValid)
                {
                    // The subdirectory's contents are loaded first, so their add requests go out
                    // before the request that adds the subdirectory itself.
                    subDirectory.LoadContents(scanner, partition, e, partitionStream, bootSector, loadingProgress);
                    scanner.ReportProgress(loadingProgress.Permillage / 10, new AddDeletedDirectoryRequest(scanner.Request, subDirectory, subDirectory.IsInUse));
                }

                // Cancellation is checked between directories here and after each entry inside
                // them, so a cancelled subtree stops early.
                if (scanner.CancellationPending)
                {
                    // Marks the worker result as cancelled; the remaining subdirectories are
                    // neither loaded nor reported.
                    e.Cancel = true;
                    break;
                }
            }
            else
            {
                scanner.ReportProgress(loadingProgress.Permillage / 10, new AddDeletedDirectoryRequest(scanner.Request, subDirectory, subDirectory.IsInUse));
            }
        }
    }

    IReadOnlyList<IDirectory> IDirectory.GetDirectories(string searchPattern, SearchOption searchOption)
    {
        // Only "*" with TopDirectoryOnly is supported; any other pattern or option throws
        // NotSupportedException.
        if (searchPattern == "*" && searchOption == SearchOption.TopDirectoryOnly)
        {
            return (this as IDirectory).GetDirectories();
        }
        throw new NotSupportedException();
    }

    IReadOnlyList<IFile> IDirectory.GetFiles()
    {
        return Files;
    }

    /// <summary>
    /// The pattern and option are ignored, and all files are returned.
    /// </summary>
    IReadOnlyList<IFile> IDirectory.GetFiles(string searchPattern, SearchOption searchOption)
    {
        return Files;
    }

    #endregion IDirectory

    public bool HasContents() => Files.Count > 0 || SubDirectories.Count > 0;
}
