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

namespace WinFileSearch.FAT
{
    /// <summary>
    /// Shared base for FAT12/16, FAT32 and exFAT partitions. The tree of folders and files, deleted
    /// ones included, is read from the root directory entries and the allocation table.
    /// </summary>
    internal abstract class FatPartitionInfoBase : PartitionInfoBase
    {
        public BootSector BootSector { get; }

        public IReadOnlyList<IDirectoryEntry>? RootDirectoryEntries { get; protected set; }

        public string? VolumeLabel => RootDirectoryEntries?.FirstOrDefault(e => e.IsVolumeLabel())?.Name.Trim();

        /// <summary>
        /// Valid once an allocation table has been read.
        /// </summary>
        public override bool IsValid => BootSector.BiosParameterBlock.IsFatValid();

        protected FatPartitionInfoBase(DiskInfo diskInfo, BootSector bootSector) : base(diskInfo)
        {
            BootSector = bootSector;
        }

        /// <summary>
        /// Follows the file's cluster chain and copies its bytes into the target stream.
        /// </summary>
        public override void CopyFile(IDeletedFile deletedFile, IPartitionStream srcStream, Stream targetStream)
        {
            if (deletedFile is not DeletedFileInfo deletedFileInfo)
            {
                throw new ArgumentException(Resources.UnexpectedPartitionError, nameof(deletedFile));
            }

            var entry = deletedFileInfo.DirectoryEntry;
            BootSector.BiosParameterBlock.CopyAllClusters(entry.FirstCluster, new HashSet<uint>(), BootSector, srcStream, targetStream, entry.FileSize, entry.IsUsed);
        }

        public override uint GetClusterSize()
        {
            return BootSector.GetClusterSize();
        }

        public override string GetDescription()
        {
            return GetDisplayName() + ", " + string.Format(Resources.SizeInDiskDescription, Size?.ToString("n0"), BootSector.BiosParameterBlock.GetSectorCount().ToString("n0"));
        }

        public override void LoadFiles(PartitionScanner scanner, DoWorkEventArgs e, IPartitionStream partitionStream)
        {
            LoadRootDirectory(scanner, e, partitionStream, new LoadingProgress(BootSector.GetClusterCount(), BootSector.GetValidRootClusters()));
        }

        /// <summary>
        /// Loads this partition's tree with a parameter block of its own for the scan, then scans on
        /// from where the disk scan stood for the next partition.
        /// </summary>
        public override IPartition? Scan4DeletedFilesUntilNextPartition(DiskScanner scanner, DoWorkEventArgs e, DeviceStream deviceStream, StreamWriter? traceFileWriter)
        {
            var position = deviceStream.CurrentPosition;
            BootSector.BiosParameterBlock = BootSector.BiosParameterBlock.DuplicateForDiskScan();
            var loadingProgress = new LoadingProgressForDiskScan(BootSector.GetClusterCount(), BootSector.GetValidRootClusters(),
                Size ?? 0, PartitionOffset, Convert.ToUInt64(deviceStream.Length));
            try
            {
                LoadRootDirectory(scanner, e, GetPartitionStream(deviceStream), loadingProgress);
            }
            catch (Exception ex)
            {
                App.Current.AddLogEntry(new LogEntry(ex.Message, LogLevel.Error) { Tag = GetDisplayName() });
            }

            scanner.ReportProgress(loadingProgress.Permillage / 10, new SetPartitionLoadingCompletedRequest(scanner.Request, this));
            if (scanner.CancellationPending)
            {
                e.Cancel = true;
                return null;
            }

            deviceStream.Seek(position);
            return scanner.Scan4DeletedPartitions(e, deviceStream);
        }

        /// <summary>
        /// Only fills in missing root entries; entries already read are kept.
        /// </summary>
        public override void UpdateWith(IPartition partition)
        {
            if (partition is not FatPartitionInfoBase fatPartition)
            {
                throw new InvalidOperationException();
            }

            RootDirectoryEntries ??= fatPartition.RootDirectoryEntries;
        }

        /// <summary>
        /// Reads the allocation table when it is not read yet, then the root entries, and reports
        /// the folders and files under them. A root already loaded keeps the new one as a candidate.
        /// </summary>
        private void LoadRootDirectory(DeviceScanner scanner, DoWorkEventArgs e, IPartitionStream partitionStream, LoadingProgress loadingProgress)
        {
            var biosParameterBlock = BootSector.BiosParameterBlock;
            if (!biosParameterBlock.IsFatValid())
            {
                partitionStream.Seek(biosParameterBlock.GetFatOffsetInBytes());
                biosParameterBlock.ReadFAT(partitionStream);
            }

            RootDirectoryEntries = biosParameterBlock.ReadRootDirectoryEntries(partitionStream, BootSector, loadingProgress);
            var rootDirectory = new RootDeletedDirectoryInfo(scanner.Request.LocationName ?? GetDisplayName(), this, RootDirectoryEntries, loadingProgress);
            if (RootDirectory is RootDeletedDirectoryInfo existingRootDirectory)
            {
                existingRootDirectory.AddCandidate(rootDirectory);
            }
            else
            {
                RootDirectory = rootDirectory;
            }

            rootDirectory.LoadContents(scanner, this, e, partitionStream, BootSector, loadingProgress);
        }
    }
}
