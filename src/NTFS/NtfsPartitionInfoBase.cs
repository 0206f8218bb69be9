/*
 * Rebuilds an NTFS partition's file and directory tree, including deleted entries, in one of two
 * ways: from its master file table (MFT), or by a raw sweep of the device. LoadFiles reads every
 * MFT record, groups records with ConvertToFileHeaderList, and passes each group head to
 * LoadDirectory or LoadFile. Scan4DeletedFilesUntilNextPartition reads the device in blocks of
 * 1024 clusters, and TryGetFileRecordHeaders picks out file records and boot sectors in parallel;
 * the records are processed until another partition's boot sector turns up. A record whose parent
 * directory is not known yet is queued in an AddRootFileHeaderRequestCollection keyed by the
 * parent's reference number. It is attached when LoadDirectory builds that directory, or else in
 * ProcessUnresolvedFiles. DeletedRootDirectory, MFT and the counters are shared by all of these
 * steps; findings go out as requests through the scanner's ReportProgress, and errors go to the
 * App.Current log.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;
using WinFileSearch.Interfaces;
using WinFileSearch.Models;
using WinFileSearch.Requests;

namespace WinFileSearch.NTFS
{
    /// <summary>
    /// Holds the boot sector, the MFT once known, and the recovered tree rooted at
    /// DeletedRootDirectory, along with counters kept by the raw sweep.
    /// </summary>
    internal abstract class NtfsPartitionInfoBase : PartitionInfoBase
    {
        /// <summary>
        /// Set by the first record named "." that LoadDirectory sees, and published as
        /// RootDirectory as well. Until it is set, every file and directory record is queued as a
        /// pending request.
        /// </summary>
        public IDeletedDirectory DeletedRootDirectory { get; private set; }

        /// <summary>
        /// Source of the cluster size and file record size, so it sets the block size, record
        /// offsets and data offsets used throughout this class.
        /// </summary>
        public PartitionBootSector BootSector { get; private set; }

        /// <summary>
        /// A partition counts as valid once an MFT has been set, whether found during the sweep by
        /// ProcessMftFile or taken over by UpdateWith.
        /// </summary>
        public override bool IsValid => MFT is not null;

        /// <summary>
        /// Once it is set, ProcessDeletedFile takes each record's in-use state from it and stops
        /// looking for $MFT or $MFTMirr records.
        /// </summary>
        public MasterFileTable MFT { get; set; }

        /// <summary>
        /// Counts only the files that ProcessDeletedFile reports directly under the root. Files
        /// placed deeper or left queued are not counted.
        /// </summary>
        public int TotalFileCount { get; private set; }

        /// <summary>
        /// Counts every record that ProcessDeletedFile handles. Its value before the increment
        /// becomes that record's index, so the first record gets index 0.
        /// </summary>
        public int TotalFileIndices { get; private set; }

        protected NtfsPartitionInfoBase(DiskInfo diskInfo, PartitionBootSector bootSector) : base(diskInfo)
        {
            this.BootSector = bootSector;
        }

        /// <summary>
        /// Drops the root, the MFT and both counters so that a new scan starts from nothing.
        /// BootSector is kept because the partition geometry stays the same.
        /// </summary>
        public override void ClearScanResults()
        {
            base.ClearScanResults();

            this.DeletedRootDirectory = null;
            this.MFT = null;
            this.TotalFileCount = 0;
            this.TotalFileIndices = 0;
        }

        public override void CopyFile(Interfaces.IDeletedFile deletedFile, IPartitionStream srcStream, Stream targetStream)
        {
            // This check sits outside the try block, so a file of another partition type is thrown
            // without a log entry.
            if (deletedFile is not DeletedFileInfo deletedFileInfo) {
                throw new ArgumentException(Properties.Resources.UnexpectedPartitionError, nameof(deletedFile));
            }

            // Errors inside this block, including the argument checks, are logged and rethrown,
            // so the caller reports a failed copy.
            try {
                if (deletedFileInfo.FileHeader is null) {
                    throw new ArgumentException(Properties.Resources.InvalidNTFSFileHeader, nameof(deletedFile));
                }

                // With no data attribute there is nothing to copy, so the call fails instead of
                // producing an empty target.
                var dataAttributes = deletedFileInfo.FileHeader.GetDataAttributes();
                if (dataAttributes.Count == 0) {
                    throw new ArgumentException(Properties.Resources.InvalidNTFSFileDataAttribute, nameof(deletedFile));
                }

                // Attributes are taken in ascending AttributeNumber order, and each one copies its
                // data into targetStream in turn, so the target receives them in that order.
                foreach (var attribute in dataAttributes.OrderBy(a => a.AttributeNumber)) {
                    attribute.CopyData(srcStream, deletedFileInfo.FileHeader, targetStream);
                }
            }
            catch (Exception ex) {
                // The entry is tagged with this partition's display name so the log shows which
                // partition the failed copy came from.
                App.Current.AddLogEntry(new LogEntry(ex.Message, LogLevel.Error) { Tag = this.GetDisplayName() });
                throw;
            }
        }

        public override uint GetClusterSize()
        {
            return this.BootSector.GetClusterSize();
        }

        /// <summary>
        /// Builds a one-line summary: the display name followed by either the MFT's BytesInUse as
        /// size text, a note that the MFT reports 0 bytes, or a note that no MFT was found.
        /// </summary>
        public override string GetDescription()
        {
            var description = this.GetDisplayName();

            if (this.MFT is not null) {
                if (this.MFT.BytesInUse == 0) {
                    description += ". master file table (MFT) indicated data size of 0 byte.";
                } else {
                    description = description + ", with possibly " + Utilities.SizeToString(this.MFT.BytesInUse) + " of data.";
                }
            } else {
                description += ", with master file table (MFT) missing.";
            }

            return description;
        }

        /// <summary>
        /// Places a directory record in the tree and returns it only when it should be reported as
        /// a top-level entry. In every other case, including when the record is queued, it returns
        /// null.
        /// </summary>
        public IDeletedDirectory LoadDirectory(DeviceScanner scanner, IPartitionStream partitionStream, FileRecordHeader fileRecordHeader, AddRootFileHeaderRequestCollection addFileHeaderRequests, int progressPercentage)
        {
            // A record without a file name attribute cannot be placed anywhere, so it is ignored.
            var attributeFileName = fileRecordHeader.GetFileNameAttribute();
            if (attributeFileName is null) {
                return null;
            }

            // The record named "." is treated as the root directory.
            if (attributeFileName.Name == ".") {
                if (this.DeletedRootDirectory is null) {
                    this.DeletedRootDirectory = new RootDeletedDirectoryInfo(this, fileRecordHeader, attributeFileName,
                        fileRecordHeader.GetIndexRootAttribute(partitionStream),
                        fileRecordHeader.GetIndexAllocations(partitionStream),
                        fileRecordHeader.IsInUse ?? false);
                    // Root is published through the base RootDirectory too, so both properties
                    // point to the same object.
                    this.RootDirectory = this.DeletedRootDirectory;

                    // Children seen before the root were queued under its reference number. They
                    // are attached now, and the entry is removed so ProcessUnresolvedFiles does
                    // not handle them a second time.
                    if (this.DeletedRootDirectory.ReferenceNumber.HasValue) {
                        if (addFileHeaderRequests.TryGetValue(this.DeletedRootDirectory.ReferenceNumber.Value, out var existingAddFileHeaderRequests)) {
                            this.ProcessAddPendingRootFileHeaderRequests(scanner, partitionStream, this.DeletedRootDirectory, existingAddFileHeaderRequests, progressPercentage);
                            _ = addFileHeaderRequests.Remove(this.DeletedRootDirectory.ReferenceNumber.Value);
                        }
                    }

                    return this.DeletedRootDirectory;
                }

                // Any later "." record is built the same way but kept only as a candidate of the
                // existing root. Its queued children are attached to the candidate, and null is
                // returned so the caller reports nothing.
                var newAddFileHeaderRequestsRoot = new RootDeletedDirectoryInfo(this, fileRecordHeader, attributeFileName,
                    fileRecordHeader.GetIndexRootAttribute(partitionStream),
                    fileRecordHeader.GetIndexAllocations(partitionStream),
                    fileRecordHeader.IsInUse ?? false);

                if (newAddFileHeaderRequestsRoot.ReferenceNumber.HasValue && addFileHeaderRequests.TryGetValue(newAddFileHeaderRequestsRoot.ReferenceNumber.Value, out var existingAddFileHeaderRequestsRoot)) {
                    this.ProcessAddPendingRootFileHeaderRequests(scanner, partitionStream, newAddFileHeaderRequestsRoot, existingAddFileHeaderRequestsRoot, progressPercentage);
                    _ = addFileHeaderRequests.Remove(newAddFileHeaderRequestsRoot.ReferenceNumber.Value);
                }

                (this.DeletedRootDirectory as RootDeletedDirectoryInfo).AddCandidate(newAddFileHeaderRequestsRoot);
                return null;
            }
            else if (this.DeletedRootDirectory is not null) {
                // The parent is searched through the whole tree by the reference number stored in
                // the file name attribute.
                var parentDirectory = this.DeletedRootDirectory.FindDirectoryByReferenceNumber(attributeFileName.DirectoryFileReferenceNumber);
                if (parentDirectory is not null) {
                    var deletedSubDirectory = parentDirectory.AddDeletedSubDirectory(this, fileRecordHeader, attributeFileName,
                        fileRecordHeader.GetIndexRootAttribute(partitionStream),
                        fileRecordHeader.GetIndexAllocations(partitionStream),
                        this.DeletedRootDirectory, fileRecordHeader.IsInUse ?? false);
                    if (deletedSubDirectory is not null) {
                        // Records queued earlier under this new directory's reference number are
                        // attached to it now, and their entry is removed.
                        if (deletedSubDirectory.ReferenceNumber.HasValue) {
                            if (addFileHeaderRequests.TryGetValue(deletedSubDirectory.ReferenceNumber.Value, out var existingAddFileHeaderRequests)) {
                                this.ProcessAddPendingRootFileHeaderRequests(scanner, partitionStream, deletedSubDirectory, existingAddFileHeaderRequests, progressPercentage);
                                _ = addFileHeaderRequests.Remove(deletedSubDirectory.ReferenceNumber.Value);
                            }
                        }

                        // Only direct children of the root are returned for reporting. Deeper
                        // directories are already in the tree beneath a reported ancestor.
                        if (object.ReferenceEquals(parentDirectory, this.DeletedRootDirectory)) {
                            return deletedSubDirectory;
                        }
                    }
                }
                else {
                    // Parent not built yet: the directory is queued under the parent's reference
                    // number, and LoadDirectory attaches it once that parent appears.
                    addFileHeaderRequests.Add(new AddRootFileHeaderRequest(fileRecordHeader, attributeFileName, isDirectory: true) { ReferenceNumber = attributeFileName.DirectoryFileReferenceNumber });
                }
            }
            else {
                // Same queuing as above for the case where no root exists yet, since no parent can
                // be looked up.
                addFileHeaderRequests.Add(new AddRootFileHeaderRequest(fileRecordHeader, attributeFileName, isDirectory: true) { ReferenceNumber = attributeFileName.DirectoryFileReferenceNumber });
            }

            return null;
        }

        /// <summary>
        /// Attaches queued records to a directory that has just been built. Like LoadDirectory and
        /// LoadFile, it reports only entries whose parent is the root.
        /// </summary>
        internal void ProcessAddPendingRootFileHeaderRequests(DeviceScanner scanner, IPartitionStream partitionStream,
            IDeletedDirectory deletedParentDirectory, List<AddRootFileHeaderRequest> addFileHeaderRequests, int progressPercentage)
        {
            foreach (var addFileHeaderRequest in addFileHeaderRequests) {
                try {
                    if (addFileHeaderRequest.IsDirectory) {
                        var newAddRequest = deletedParentDirectory.AddDeletedSubDirectory(this,
                            addFileHeaderRequest.FileRecordHeader,
                            addFileHeaderRequest.AttributeFileName,
                            addFileHeaderRequest.FileRecordHeader.GetIndexRootAttribute(partitionStream),
                            addFileHeaderRequest.FileRecordHeader.GetIndexAllocations(partitionStream),
                            deletedParentDirectory,
                            addFileHeaderRequest.FileRecordHeader.IsInUse ?? false);
                        // Subdirectories are reported in either in-use state, as long as their
                        // parent is the root.
                        if (newAddRequest is not null && object.ReferenceEquals(deletedParentDirectory, this.DeletedRootDirectory)) {
                            scanner.ReportProgress(progressPercentage, new AddDeletedDirectoryRequest(scanner.Request, newAddRequest, addFileHeaderRequest.FileRecordHeader.IsInUse ?? false));
                        }
                    }
                    else {
                        var deletedFile = deletedParentDirectory.AddDeletedFile(this, addFileHeaderRequest.FileRecordHeader, addFileHeaderRequest.AttributeFileName, addFileHeaderRequest.FileRecordHeader.IsInUse ?? false);
                        // Files are reported only when they are not in use, which keeps live files
                        // out of the deleted-file results.
                        if (deletedFile is not null && object.ReferenceEquals(deletedParentDirectory, this.DeletedRootDirectory) && !deletedFile.IsInUse) {
                            scanner.ReportProgress(progressPercentage, new AddDeletedFileRequest(scanner.Request, deletedFile, addFileHeaderRequest.CurrentFileIndex));
                        }
                    }
                }
                catch (Exception ex) {
                    // A failing request is logged and skipped, and the remaining requests are
                    // still processed.
                    App.Current.AddLogEntry(new LogEntry(ex.Message, LogLevel.Error) { Tag = this.GetDisplayName() });
                }
            }
            // The list is emptied after processing; the callers also remove its key from the
            // collection.
            addFileHeaderRequests.Clear();
        }

        /// <summary>
        /// Places a file record in the tree. It returns the file only when it should be reported at
        /// top level, and otherwise returns null after adding or queuing it.
        /// </summary>
        public IDeletedFile LoadFile(FileRecordHeader fileRecordHeader, AddRootFileHeaderRequestCollection addFileHeaderRequests, int currentFileIndex)
        {
            var attributeFileName = fileRecordHeader.GetFileNameAttribute();
            if (attributeFileName is null) {
                return null;
            }

            if (attributeFileName.DataSize == 0) {
                // When the name attribute records a size of 0, the size is taken from the record's
                // data attributes, so the file still shows a size.
                attributeFileName.DataSize = fileRecordHeader.GetDataSize();
            }

            // The null-conditional makes a missing root behave like a missing parent, so the file
            // gets queued.
            var parentDirectory = this.DeletedRootDirectory?.FindDirectoryByReferenceNumber(attributeFileName.DirectoryFileReferenceNumber);
            if (parentDirectory is not null) {
                var deletedFile = parentDirectory.AddDeletedFile(this, fileRecordHeader, attributeFileName, fileRecordHeader.IsInUse ?? false);
                // The file has already been added to the tree by now; these conditions only decide
                // whether it is reported: not system-and-hidden, a direct child of the root, and
                // not in use.
                if (!attributeFileName.IsSystemAndHidden()
                    && deletedFile is not null
                    && object.ReferenceEquals(parentDirectory, this.DeletedRootDirectory)
                    && !deletedFile.IsInUse) {
                    return deletedFile;
                }
            }
            else {
                // CurrentFileIndex is stored with the request, so a later report keeps the index
                // this record had in the scan.
                addFileHeaderRequests.Add(new AddRootFileHeaderRequest(fileRecordHeader, attributeFileName, isDirectory: false) { CurrentFileIndex = currentFileIndex, ReferenceNumber = attributeFileName.DirectoryFileReferenceNumber });
            }

            return null;
        }

        public override void LoadFiles(PartitionScanner scanner, DoWorkEventArgs e, IPartitionStream partitionStream)
        {
            // The table read here is passed on to the overload and is not stored in the MFT
            // property.
            var mft = MasterFileTable.ReadFrom(partitionStream);
            if (scanner.CancellationPending) {
                e.Cancel = true;
                return;
            }

            this.LoadFiles(scanner, e, partitionStream, mft);
        }

        public override void UpdateWith(IPartition partition)
        {
            // Only another NTFS partition can be merged; any other kind throws.
            if (partition is not NtfsPartitionInfoBase ntfsPartition) {
                throw new InvalidOperationException();
            }

            // An MFT that is already present is never replaced; the other partition's table is
            // taken only to fill a gap.
            if (this.MFT is null && ntfsPartition.MFT is not null) {
                this.MFT = ntfsPartition.MFT;
            }
        }

        /// <summary>
        /// Runs two passes over the MFT. The first reads every record into a map keyed by byte
        /// offset; the second groups them and builds the tree. Progress runs in tenths of a
        /// percent, 0 to 1000, and each pass covers half of that range.
        /// </summary>
        protected void LoadFiles(PartitionScanner scanner, DoWorkEventArgs e, IPartitionStream partitionStream, MasterFileTable mft)
        {
            var bitmapAttribute = mft.GetBitmapAttribute();
            // The bitmap holds one bit per record; when bit i is set, record i counts as in use.
            var fileBitmap = mft.GetAttributeValues(partitionStream, bitmapAttribute);
            var fileRecordSize = mft.BootSector.GetFileRecordSize();
            var addFileHeaderRequests = new AddRootFileHeaderRequestCollection();

            // For example, 256 MiB of MFT data with 1024-byte records gives 262144 records.
            var recordCount = Convert.ToInt32(mft.GetDataSize() / fileRecordSize);
            var completedProgress = 0;
            var fileRecordHeaders = new Dictionary<ulong, FileRecordHeaderBase>();

            for (var i = 0; i < recordCount; i++) {
                if (scanner.CancellationPending) {
                    e.Cancel = true;
                    break;
                }

                // The first pass covers 0 to 500. For example, with recordCount 2000 and i = 999:
                // 1000 * 1000 / 2000 / 2 = 250, which is shown as 25%.
                var progressPercent = (int)((i + 1L) * 1000 / recordCount / 2);

                try {
                    var fileRecordMetadata = mft.ReadFileRecord(i, partitionStream);
                    fileRecordMetadata.IsInUse = AttributeBitmap.Bitset(fileBitmap, i);
                    // Key is the record's byte offset inside the MFT data; for example, i = 3 with
                    // 1024-byte records gives 3072. ConvertToFileHeaderList passes this key to
                    // each FileRecordHeader.
                    fileRecordHeaders.Add((Convert.ToUInt64(i) * Convert.ToUInt64(fileRecordSize)), fileRecordMetadata);

                    if (scanner.CancellationPending) {
                        e.Cancel = true;
                        break;
                    }
                }
                catch (RecordHeaderTypeException ex) {
                    // Records whose type reads as 0 are skipped without a log entry. Other type
                    // errors and any other failure are logged, and the loop continues with the
                    // next record.
                    if (ex.RecordType != 0) {
                        App.Current.AddLogEntry(new LogEntry(ex.Message, LogLevel.Error) { Tag = scanner.Request.LocationName });
                    }
                }
                catch (Exception ex) {
                    App.Current.AddLogEntry(new LogEntry(ex.Message, LogLevel.Error) { Tag = scanner.Request.LocationName });
                }

                // Progress is reported only when the tenth-percent value changes. The first
                // argument is the last reported value in whole percent; the request carries the
                // new tenth-percent value.
                if (progressPercent != completedProgress) {
                    scanner.ReportProgress(completedProgress / 10, new UpdateProgressRequest(progressPercent));
                    completedProgress = progressPercent;
                }
            }

            // Merges child records into their parents, so the second pass sees only group heads.
            var convertedFileRecordHeaders = ConvertToFileHeaderList(scanner, fileRecordHeaders, partitionStream);

            for (var fileIndex = 0; fileIndex < convertedFileRecordHeaders.Count; fileIndex++) {
                if (scanner.CancellationPending) {
                    e.Cancel = true;
                    return;
                }

                // The second pass adds 500 and still divides by the MFT record count, not by the
                // converted count. For example, with recordCount 2000 and fileIndex 999: 500 + 250
                // = 750.
                var progressPercent = 500 + (int)((fileIndex + 1L) * 1000 / recordCount / 2);

                try {
                    var fileHeader = convertedFileRecordHeaders[fileIndex];
                    if (scanner.CancellationPending) {
                        e.Cancel = true;
                        break;
                    }

                    // Records flagged as having a file name index are handled as directories;
                    // every other record is handled as a file.
                    if ((fileHeader.Flags & FILE_RECORD_FLAGS.FILE_FILE_NAME_INDEX_PRESENT) != 0) {
                        var subDirectory = this.LoadDirectory(scanner, partitionStream, fileHeader, addFileHeaderRequests, progressPercent / 10);
                        if (subDirectory is not null) {
                            scanner.ReportProgress(progressPercent / 10, new AddDeletedDirectoryRequest(scanner.Request, subDirectory, fileHeader.IsInUse ?? false));
                            // After a report, continue skips the progress step at the end of the
                            // loop, so progress catches up on a later record.
                            continue;
                        }
                    }
                    else {
                        // The file index passed on is 1-based, that is fileIndex + 1.
                        var deletedFile = this.LoadFile(fileHeader, addFileHeaderRequests, fileIndex + 1);
                        if (deletedFile is not null) {
                            scanner.ReportProgress(progressPercent / 10, new AddDeletedFileRequest(scanner.Request, deletedFile, fileIndex + 1));
                            continue;
                        }
                    }
                }
                catch (RecordHeaderTypeException ex) {
                    if (ex.RecordType != 0) {
                        App.Current.AddLogEntry(new LogEntry(ex.Message, LogLevel.Error) { Tag = scanner.Request.LocationName });
                    }
                }
                catch (Exception ex) {
                    App.Current.AddLogEntry(new LogEntry(ex.Message, LogLevel.Error) { Tag = scanner.Request.LocationName });
                }

                if (progressPercent != completedProgress) {
                    scanner.ReportProgress(completedProgress / 10, new UpdateProgressRequest(progressPercent));
                    completedProgress = progressPercent;
                }
            }
        }

        /// <summary>
        /// Writes one tab-separated trace line for each MFT record that GetFileRecordOnDisk
        /// accepts, before the raw sweep starts. It does nothing without an MFT or without a trace
        /// writer.
        /// </summary>
        private void LogFilesFromMft(DiskScanner diskScanner, DoWorkEventArgs e, DeviceStream deviceStream, StreamWriter traceFileWriter)
        {
            if (this.MFT is null || traceFileWriter is null) {
                return;
            }

            // The position is saved because reading records moves the device stream; it is
            // restored at the end so the sweep continues from where it was.
            var currentPosition = deviceStream.Position;
            var fileRecordSize = this.MFT.BootSector.GetFileRecordSize();

            var recordCount = Convert.ToInt32(this.MFT.GetDataSize() / fileRecordSize);
            for (var i = 0; i < recordCount; i++) {
                if (diskScanner.CancellationPending) {
                    e.Cancel = true;
                    break;
                }

                try {
                    // Records that GetFileRecordOnDisk rejects are skipped. For accepted ones it
                    // supplies the data attribute used below to locate the record on disk.
                    if (!this.MFT.GetFileRecordOnDisk(i, out var dataAttribute)) {
                        continue;
                    }

                    var partitionStream = this.GetPartitionStream(deviceStream);
                    var fileRecordHeader = this.MFT.ReadFileRecord(i, partitionStream);

                    string fileName;
                    DateTime? creationTime, modificationTime, accessedTime;
                    // If name parsing fails, or there is no name, the line shows "File #" plus the
                    // index and no times.
                    try {
                        var fileNameAttribute = fileRecordHeader.GetFileNameAttribute();
                        if (fileNameAttribute is null) {
                            fileName = "File #" + i.ToString();
                            creationTime = modificationTime = accessedTime = default;
                        }
                        else {
                            // The stored times are read as Windows file times and converted to
                            // local time.
                            creationTime = DateTime.FromFileTime(Convert.ToInt64(fileNameAttribute.CreationTime));
                            modificationTime = DateTime.FromFileTime(Convert.ToInt64(fileNameAttribute.LastWriteTime));
                            accessedTime = DateTime.FromFileTime(Convert.ToInt64(fileNameAttribute.LastAccessTime));
                            fileName = string.IsNullOrEmpty(fileNameAttribute.Name) ? "File #" + i.ToString() : fileNameAttribute.Name;
                        }
                    }
                    catch {
                        fileName = "File #" + i.ToString();
                        creationTime = modificationTime = accessedTime = default;
                    }

                    ulong? dataSize, dataSizeOccupiedOnDisk;
                    // Sizes are summed over all data attributes. If that fails, both sizes become
                    // null and are written as empty fields.
                    try {
                        var dataAttributes = fileRecordHeader.GetDataAttributes();
                        dataSize = 0;
                        dataSizeOccupiedOnDisk = 0;
                        foreach (var dataAttributeX in dataAttributes) {
                            dataSize += dataAttributeX.GetDataSize();
                            dataSizeOccupiedOnDisk += dataAttributeX.GetAllocatedDataSize();
                        }
                    }
                    catch {
                        dataSizeOccupiedOnDisk = dataSize = default;
                    }

                    var fileOffset = this.GetDataOffsetOnDisk(dataAttribute, fileRecordHeader, i);
                    var fileFlags = fileRecordHeader.GetFileNameAttribute()?.FileAttributes;
                    // The offset becomes absolute by adding PartitionOffset. The "Debug - " prefix
                    // sets these lines apart from the ones ProcessDeletedFile writes; a failure
                    // while building a line skips only that record.
                    traceFileWriter.WriteLine("Debug - " + i.ToString() + "\t" + fileName + "\t" + (fileOffset + this.PartitionOffset) + "\t" + creationTime + "\t" + modificationTime + "\t" + accessedTime + "\t" + (dataSize is null ? "" : dataSize.ToString()) + "\t" + (dataSizeOccupiedOnDisk is null ? "" : dataSizeOccupiedOnDisk.ToString()) + "\t" + fileRecordHeader.Flags + "\t" + (fileFlags is null ? "" : fileFlags.Value.ToString("X")));
                }
                catch {
                }
            }

            _ = deviceStream.Seek(currentPosition, SeekOrigin.Begin);
        }

        /// <summary>
        /// Finds where a record sits on disk: it takes the cluster that holds the record, then adds
        /// the record's offset within that cluster. For example, with 4096-byte clusters and
        /// 1024-byte records, index 5 lies at byte 5120, which is cluster 1, so the result is
        /// cluster 1's offset plus 1024.
        /// </summary>
        private ulong? GetDataOffsetOnDisk(NonResidentAttribute dataAttribute, FileRecordHeaderBase fileRecordHeader, int fileRecordIndex)
        {
            var clusterSize = this.BootSector.GetClusterSize();
            var fileRecordSize = this.BootSector.GetFileRecordSize();
            var byteOffsetOfFileRecord = Convert.ToUInt32(fileRecordIndex) * fileRecordSize;
            var byteRunOffset = byteOffsetOfFileRecord / clusterSize;
            var offsetOnDisk = dataAttribute.GetValuesOffsetOnDisk(fileRecordHeader, byteRunOffset);

            // When a record is at least one cluster long, it starts on a cluster boundary, so no
            // remainder is added.
            return fileRecordSize >= clusterSize ? offsetOnDisk : offsetOnDisk + (byteOffsetOfFileRecord % clusterSize);
        }

        /// <summary>
        /// Handles one record found by the raw sweep: fixes its in-use state, looks for the MFT if
        /// none is known yet, places the record in the tree, and writes a trace line.
        /// </summary>
        private void ProcessDeletedFile(DiskScanner diskScanner, StreamWriter traceFileWriter, ulong fileOffset, FileRecordHeader fileRecordHeader, IPartitionStream partitionStream,  int progressPercentage, AddRootFileHeaderRequestCollection addFileHeaderRequests)
        {
            // Sizes are read before anything else so the trace line can show them.
            fileRecordHeader.TryGetFileSize(out var dataSize, out var dataSizeOccupiedOnDisk);
            var fileIndex = this.TotalFileIndices++;

            if (this.MFT is not null) {
                try {
                    // With a known MFT, the in-use state comes from the table. If that fails, the
                    // record is marked not in use and a warning is logged.
                    this.MFT.SetIsFileRecordInUse(fileRecordHeader, partitionStream);
                }
                catch (Exception ex) {
                    fileRecordHeader.IsInUse = false;
                    App.Current.AddLogEntry(new LogEntry(ex.Message, LogLevel.Warning) { Tag = this.GetDisplayName() });
                }
            }
            else {
                var fileNameAttribute = fileRecordHeader.GetFileNameAttribute();
                // Without an MFT, a record named $MFT or $MFTMirr with attribute bit 0x0004 set is
                // used to build the table.
                if (fileNameAttribute is not null && (fileNameAttribute.FileAttributes & 0x0004) != 0) {
                    if (fileNameAttribute.Name == "$MFT" || fileNameAttribute.Name == "$MFTMirr") {
                        this.ProcessMftFile(diskScanner, fileOffset, fileRecordHeader);
                    }
                }
            }

            // Directory errors are ignored so that one damaged record does not stop the block.
            if ((fileRecordHeader.Flags & FILE_RECORD_FLAGS.FILE_FILE_NAME_INDEX_PRESENT) != 0) {
                try {
                    var deletedDirectory = this.LoadDirectory(diskScanner, partitionStream, fileRecordHeader, addFileHeaderRequests, progressPercentage);
                    if (deletedDirectory is not null) {
                        diskScanner.ReportProgress(progressPercentage, new AddDeletedDirectoryRequest(diskScanner.Request, deletedDirectory, fileRecordHeader.IsInUse ?? false));
                    }
                }
                catch {
                    // ignore unknown / corrupted / unexpected partition structure
                }
            }
            else {
                // The index taken above is passed on, so the file's report and its trace line use
                // the same number.
                var deletedFile = LoadFile(fileRecordHeader, addFileHeaderRequests, fileIndex);
                if (deletedFile is not null) {
                    this.TotalFileCount++;
                    diskScanner.ReportProgress(progressPercentage, new AddDeletedFileRequest(diskScanner.Request, deletedFile, fileIndex));
                }
            }

            if (traceFileWriter is not null) {
                _ = fileRecordHeader.TryGetFileNameInfo(fileIndex, out var fileName, out var creationTime, out var modificationTime, out var accessedTime);
                // The trailing empty field matches the column count of the lines written by
                // LogFilesFromMft.
                traceFileWriter.WriteLine(fileIndex.ToString() + "\t" + fileName + "\t" + fileOffset + "\t" + creationTime + "\t" + modificationTime + "\t" + accessedTime + "\t" + dataSize + "\t" + dataSizeOccupiedOnDisk + "\t" + fileRecordHeader.Flags + "\t\t");
            }
        }

        /// <summary>
        /// Builds the MFT from a record's raw buffer. Only the first success is kept. A constructor
        /// failure leaves MFT null, so a later $MFT or $MFTMirr record can try again.
        /// </summary>
        private void ProcessMftFile(DiskScanner diskScanner, ulong fileOffset, FileRecordHeaderBase fileRecordHeader)
        {
            if (this.MFT is not null) {
                return;
            }

            try {
                this.MFT = new MasterFileTable(fileRecordHeader.Buffer, this.BootSector);
                if (this.MFT is not null) {
                    App.Current.AddLogEntry(new LogEntry(string.Format(Properties.Resources.MftFound, fileOffset), LogLevel.Information) { Tag = diskScanner.Request.LocationName });
                }
            }
            catch {
            }
        }

        /// <summary>
        /// Sweeps the device block by block from its current position. It returns the next
        /// partition when a boot sector ends this partition, or null at the end of the device.
        /// </summary>
        public override IPartition Scan4DeletedFilesUntilNextPartition(DiskScanner diskScanner, DoWorkEventArgs e, DeviceStream deviceStream, StreamWriter traceFileWriter)
        {
            this.LogFilesFromMft(diskScanner, e, deviceStream, traceFileWriter);

            App.Current.AddLogEntry(new LogEntry(Properties.Resources.LoadingDirectories, LogLevel.Information) { Tag = this.GetDisplayName() });

            // Buffer holds 1024 clusters; with 4096-byte clusters that is 4 MiB, and the same
            // buffer is reused for every block.
            var clusterSize = Convert.ToInt32(this.GetClusterSize());
            const uint clusterCountInBuffer = 1024;
            var clustersBuffer = new byte[clusterSize * clusterCountInBuffer];

            // Progress is kept in tenths of a percent; for example, a position a quarter of the
            // way through the stream gives 250.
            var completedProgress = Convert.ToInt32((deviceStream.CurrentPosition * 1000) / deviceStream.LongLength);
            var currentPosition = deviceStream.CurrentPosition;

            // A concurrent bag is used because the parallel sector scan adds to it.
            var bootSectorsFound = new ConcurrentBag<object>();

            while (this.TryGetFileRecordHeaders(deviceStream, clusterCountInBuffer, clustersBuffer, currentPosition, bootSectorsFound, out var fileRecordHeaders)) {
                if (diskScanner.CancellationPending) {
                    e.Cancel = true;
                    break;
                }

                // Progress is based on the stream position after this block has been read.
                var progressPercent = Convert.ToInt32((deviceStream.Position * 1000L) / deviceStream.Length);

                var partitionStream = this.GetPartitionStream(deviceStream);
                var convertedFileRecordHeaders = ConvertToFileHeaderList(diskScanner, fileRecordHeaders, partitionStream);
                var addFileHeaderRequests = new AddRootFileHeaderRequestCollection();

                if (!bootSectorsFound.IsEmpty) {
                    var newPartition = diskScanner.GetNextPartitionFromBootSectorsFound(deviceStream, bootSectorsFound);
                    if (newPartition is not null) {
                        // Only records that lie before the new partition's start belong to this
                        // partition; the rest are left for that partition.
                        foreach (var fileHeader in convertedFileRecordHeaders.Where(h => h.Offset < newPartition.PartitionOffset)) {
                            if (diskScanner.CancellationPending) {
                                e.Cancel = true;
                                // On cancellation, e.Cancel is set and the sweep is ended by
                                // throwing.
                                throw new Exception(Properties.Resources.DiskScanCancelled);
                            }

                            var progressPercentCurrent = progressPercent / 10;
                            this.ProcessDeletedFile(diskScanner, traceFileWriter, fileHeader.Offset, fileHeader, partitionStream, progressPercentCurrent, addFileHeaderRequests);
                        }

                        // Queued files are resolved before this partition is marked complete.
                        this.ProcessUnresolvedFiles(diskScanner, traceFileWriter, partitionStream, progressPercent / 10, addFileHeaderRequests);
                        diskScanner.ReportProgress(completedProgress / 10, new SetPartitionLoadingCompletedRequest(diskScanner.Request, this));
                        if (diskScanner.Request.DiskInfo.TryAddDeletedPartition(newPartition, out var deletedPartition)) {
                            diskScanner.ReportProgress(completedProgress / 10, new AddDeletedPartitionRequest(diskScanner.Request, newPartition));
                        }

                        // Scanning resumes one sector past the new partition's start; the
                        // partition that was found is returned to the caller.
                        _ = deviceStream.Seek(newPartition.PartitionOffset + Convert.ToUInt64(deviceStream.BytesPerSector));
                        return deletedPartition;
                    }

                    // Boot sectors that did not yield a partition are discarded, and this block is
                    // processed as normal.
                    bootSectorsFound.Clear();
                }

                // Remembers whether the table already existed when this block started.
                var mftFound = this.MFT is not null;
                foreach (var fileHeader in convertedFileRecordHeaders.OrderBy(h => h.Offset)) {
                    if (diskScanner.CancellationPending) {
                        e.Cancel = true;
                        throw new Exception(Properties.Resources.DiskScanCancelled);
                    }

                    var progressPercentCurrent = progressPercent / 10;
                    this.ProcessDeletedFile(diskScanner, traceFileWriter, fileHeader.Offset, fileHeader, partitionStream, progressPercentCurrent, addFileHeaderRequests);

                    // When the table is first found inside this block, the in-use state is set for
                    // all of the block's raw records at once, and this is done only one time.
                    if (this.MFT is not null && !mftFound) {
                        this.MFT.SetAreFileRecordsInUse(fileRecordHeaders.Values, partitionStream);
                        mftFound = true;
                    }
                }

                // Queued files are resolved at the end of each block, so a record whose parent
                // never appears still gets a directory.
                this.ProcessUnresolvedFiles(diskScanner, traceFileWriter, partitionStream, progressPercent / 10, addFileHeaderRequests);

                // Reads of long records can move the stream, so it is set back to exactly one
                // buffer length after the block's start before the next block is read.
                if (deviceStream.CurrentPosition != currentPosition + Convert.ToUInt64(clustersBuffer.Length)) {
                    _ = deviceStream.Seek(currentPosition + Convert.ToUInt64(clustersBuffer.Length));
                }

                if (progressPercent != completedProgress) {
                    diskScanner.ReportProgress(progressPercent / 10, new UpdateProgressRequest(progressPercent));
                    completedProgress = progressPercent;
                }

                currentPosition = deviceStream.CurrentPosition;
            }

            // The end of the device was reached without a new partition, so this partition is
            // marked complete and null is returned.
            diskScanner.ReportProgress(completedProgress / 10, new SetPartitionLoadingCompletedRequest(diskScanner.Request, this));
            bootSectorsFound.Clear();
            return null;
        }

        /// <summary>
        /// Places queued files whose parent directory never appeared. It does nothing until a root
        /// exists.
        /// </summary>
        private void ProcessUnresolvedFiles(DeviceScanner deviceScanner, StreamWriter traceFileWriter, IPartitionStream partitionStream, int progressPercentage, AddRootFileHeaderRequestCollection addFileHeaderRequests)
        {
            if (this.DeletedRootDirectory is not RootDeletedDirectoryInfo rootDeletedDirectory) {
                return;
            }

            var missingSubDirectoryReferenceNumbers = new List<ulong>();
            foreach (var newAddFileHeaderRequests in addFileHeaderRequests) {
                // Only files that are not system-and-hidden take part. Keys that hold only
                // directories or system files are left alone and dropped by the Clear at the end.
                if (newAddFileHeaderRequests.Value.Any(v => !v.AttributeFileName.IsSystemAndHidden() && !v.IsDirectory)) {
                    var sortedAddFileHeaderRequests = newAddFileHeaderRequests.Value.Where(v => !v.AttributeFileName.IsSystemAndHidden() && !v.IsDirectory).ToList();
                    var creationTimeLow = sortedAddFileHeaderRequests.Min(f => f.AttributeFileName.CreationTime);
                    var creationTimeHigh = sortedAddFileHeaderRequests.Max(f => f.AttributeFileName.CreationTime);
                    // The creation-time range of the waiting files, for example their earliest and
                    // latest times, is passed along with the parent reference number to choose a
                    // matching deleted directory.
                    var parentDirectory = rootDeletedDirectory.FindDeletedDirectory(newAddFileHeaderRequests.Key, creationTimeLow, creationTimeHigh);
                    if (parentDirectory is not null) {
                        foreach (var addFileHeaderRequest in sortedAddFileHeaderRequests) {
                            var deletedFile = parentDirectory.AddDeletedFile(this, addFileHeaderRequest.FileRecordHeader, addFileHeaderRequest.AttributeFileName, addFileHeaderRequest.FileRecordHeader.IsInUse ?? false);
                            if (deletedFile is not null) {
                                deviceScanner.ReportProgress(progressPercentage, new AddDeletedFileRequest(deviceScanner.Request, deletedFile, addFileHeaderRequest.CurrentFileIndex));
                            }
                        }
                    }
                    else {
                        // Keys with no matching directory are collected first, so the collection
                        // is not modified while it is being enumerated.
                        missingSubDirectoryReferenceNumbers.Add(newAddFileHeaderRequests.Key);
                    }
                }
            }

            foreach (var referenceNumber in missingSubDirectoryReferenceNumbers) {
                // A replacement directory is recreated for the reference number and reported as
                // not in use before its files are added.
                var parentDirectory = rootDeletedDirectory.RecreateDeletedSubDirectory(referenceNumber, this);
                deviceScanner.ReportProgress(progressPercentage, new AddDeletedDirectoryRequest(deviceScanner.Request, parentDirectory, false));

                foreach (var addFileHeaderRequest in addFileHeaderRequests[referenceNumber].Where(v => !v.AttributeFileName.IsSystemAndHidden() && !v.IsDirectory)) {
                    var deletedFile = parentDirectory.AddDeletedFile(this, addFileHeaderRequest.FileRecordHeader, addFileHeaderRequest.AttributeFileName, addFileHeaderRequest.FileRecordHeader.IsInUse ?? false);
                    if (deletedFile is not null) {
                        deviceScanner.ReportProgress(progressPercentage, new AddDeletedFileRequest(deviceScanner.Request, deletedFile, addFileHeaderRequest.CurrentFileIndex));
                    }
                }
            }

            // Every pending request is dropped here, including directory requests and
            // system-and-hidden files.
            addFileHeaderRequests.Clear();
        }

        /// <summary>
        /// Builds the list of record groups. Records without a parent become group heads, keyed by
        /// file record ID. Records with a parent are attached as Subnodes of the first header in
        /// that parent's group; when no parent is found, they become heads themselves.
        /// </summary>
        private static List<FileRecordHeader> ConvertToFileHeaderList(DeviceScanner scanner, IReadOnlyDictionary<ulong, FileRecordHeaderBase> fileRecordHeadersDictionary, IPartitionStream partitionStream)
        {
            // Each file record ID maps to a list, so records that share an ID are kept side by
            // side in insertion order.
            var fileRecordHeaders = new Dictionary<ulong, List<FileRecordHeader>>(fileRecordHeadersDictionary.Count);

            int headerCount = 0;

            foreach (var fileRecordHeaderEntry in fileRecordHeadersDictionary.Where(h => h.Value.HasNoParent())) {
                var fileRecordHeader = new FileRecordHeader(fileRecordHeaderEntry.Key, fileRecordHeaderEntry.Value);
                AddFileRecordHeader(fileRecordHeaders, fileRecordHeader);

                if ((++headerCount & 1024) == 0) {
                    App.Current.SetProgressText(string.Format(Properties.Resources.ProgressDlg_RecordCounter, headerCount, fileRecordHeadersDictionary.Count), string.Empty);
                }
            }

            // Second pass runs after every parentless record has been placed, so children can find
            // their parent no matter where it lies in the input.
            foreach (var fileRecordHeaderEntry in fileRecordHeadersDictionary.Where(h => !h.Value.HasNoParent())) {
                if (scanner.CancellationPending) {
                    // On cancellation an empty list is returned, and the callers' loops then do
                    // nothing.
                    return [];
                }

                var fileRecordHeader = new FileRecordHeader(fileRecordHeaderEntry.Key, fileRecordHeaderEntry.Value);
                if (!AddToParent(partitionStream, fileRecordHeaders, fileRecordHeaderEntry.Value, fileRecordHeader)) {
                    AddFileRecordHeader(fileRecordHeaders, fileRecordHeader);
                }

                if ((++headerCount & 1024) == 0) {
                    App.Current.SetProgressText(string.Format(Properties.Resources.ProgressDlg_RecordCounter, headerCount, fileRecordHeadersDictionary.Count), string.Empty);
                }
            }

            App.Current.SetProgressText(string.Empty, string.Empty);

            // Only group heads are flattened into the result; attached child records stay inside
            // their parent's Subnodes.
            return fileRecordHeaders.SelectMany(headers => headers.Value).ToList();

            // Parent IDs are tried in the order the record returns them, and the first ID found in
            // the map wins.
            static bool AddToParent(IPartitionStream partitionStream, Dictionary<ulong, List<FileRecordHeader>> fileRecordHeaders, FileRecordHeaderBase fileRecordHeaderBase, FileRecordHeader fileRecordHeader)
            {
                foreach (var parentFileRecordId in fileRecordHeaderBase.GetParentFileRecordIDs(partitionStream)) {
                    if (fileRecordHeaders.TryGetValue(parentFileRecordId, out var existingFileRecordHeader)) {
                        existingFileRecordHeader.First().Subnodes.Add(fileRecordHeader);
                        return true;
                    }
                }

                return false;
            }

            // Groups records by their file record ID; a second record with the same ID is appended
            // to the existing list.
            static void AddFileRecordHeader(Dictionary<ulong, List<FileRecordHeader>> fileRecordHeaders, FileRecordHeader fileRecordHeader)
            {
                var fileRecordId = fileRecordHeader.GetFileRecordID();

                if (!fileRecordHeaders.TryGetValue(fileRecordId, out var existingFileRecordHeaders)) {
                    existingFileRecordHeaders = [];
                    fileRecordHeaders.Add(fileRecordId, existingFileRecordHeaders);
                }

                existingFileRecordHeaders.Add(fileRecordHeader);
            }
        }

        /// <summary>
        /// Reads the next block of the device stream and scans its sectors for
        /// file record headers and boot sectors.
        /// </summary>
        /// <param name="deviceStream">Device stream object.</param>
        /// <param name="clusterCountInBuffer">The number of clusters read into the buffer.</param>
        /// <param name="clustersBuffer">Common byte buffer reused for each pass of lookup.</param>
        /// <param name="fileRecordHeaders">Returns map of file record headers keyed by the file offset on disk.</param>
        /// <returns>False when the end of the device stream has been reached.</returns>
        private bool TryGetFileRecordHeaders(
            DeviceStream deviceStream,
            uint clusterCountInBuffer,
            byte[] clustersBuffer,
            ulong currentPosition,
            ConcurrentBag<object> bootSectorsFound,
            out IReadOnlyDictionary<ulong, FileRecordHeaderBase> fileRecordHeaders)
        {
            // Sectors expected from a full read; for example, 1024 clusters of 8 sectors each
            // gives 8192.
            uint sectorCountRead = clusterCountInBuffer * this.BootSector.SectorsPerCluster;
            uint bytesPerSector = deviceStream.BytesPerSector;

            try {
                int dataRead = deviceStream.Read(clustersBuffer, 0, clustersBuffer.Length);
                if (dataRead < clustersBuffer.Length) {
                    // A short read scans only the whole sectors it returned; for example, 5000
                    // bytes with 512-byte sectors gives 9 sectors. A read of zero bytes ends the
                    // sweep.
                    sectorCountRead = dataRead > 0 ? (uint)dataRead / bytesPerSector : 0;
                    if (sectorCountRead == 0) {
                        fileRecordHeaders = new SortedList<ulong, FileRecordHeaderBase>();
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                // A failed read skips the block. The method returns true with an empty map only
                // when the seek lands exactly at the block's end; otherwise the sweep stops.
                ulong nextBlockPosition = currentPosition + (uint)clustersBuffer.Length;
                deviceStream.Seek(nextBlockPosition);
                fileRecordHeaders = new SortedList<ulong, FileRecordHeaderBase>();
                return deviceStream.CurrentPosition == nextBlockPosition;
            }

            uint bytesPerFileRecord = this.BootSector.GetFileRecordSize();
            ulong streamLength = Convert.ToUInt64(deviceStream.Length);
            var longFileHeaders = new ConcurrentBag<uint>();
            var fileHeaders = new ConcurrentDictionary<ulong, FileRecordHeaderBase>();

            // Each sector is checked on its own, and results go into concurrent collections
            // because iterations run in parallel.
            _ = Parallel.For(0, sectorCountRead, (long i, ParallelLoopState _) => {
                uint sectorOffset = (uint)i * bytesPerSector;
                // First four bytes of the sector are compared with the file record signature.
                if (BitConverter.ToUInt32(new ReadOnlySpan<byte>(clustersBuffer, (int)sectorOffset, 4)) == RecordHeader.FileRecordType) {
                    // A record that fits inside the data read is copied from the buffer. One that
                    // reaches its end is read again from the stream after the parallel loop,
                    // because that read has to move the shared stream.
                    if ((sectorOffset + bytesPerFileRecord) < sectorCountRead * bytesPerSector) {
                        // The comparison is strict, so a record that ends exactly at the end of
                        // the data is read again. For example, with 4194304 bytes and 1024-byte
                        // records, offset 4193280 plus 1024 is not below the limit.
                        BuildFileRecord(this.BootSector, clustersBuffer, currentPosition, bytesPerFileRecord, fileHeaders, sectorOffset);
                    }
                    else {
                        longFileHeaders.Add((uint)i);
                    }
                }
                else {
                    // Sectors that are not file records are tested first as NTFS boot sectors and
                    // then as FAT boot sectors.
                    if (PartitionBootSector.TryGet(clustersBuffer, sectorOffset, bytesPerSector, currentPosition, streamLength, out var bootSector)) {
                        bootSectorsFound.Add(bootSector);
                    }
                    else if (FAT.BootSector.TryGet(clustersBuffer, sectorOffset, bytesPerSector, currentPosition, streamLength, out var fatBootSector)) {
                        bootSectorsFound.Add(fatBootSector);
                    }
                }
            });

            // Done one at a time after the parallel loop, because each read seeks the shared
            // stream; the caller then realigns the stream to the block's end.
            foreach (var item in longFileHeaders) {
                CreateFileRecordHeaderFromDeviceStream(deviceStream, this.BootSector, currentPosition, bytesPerSector, bytesPerFileRecord, fileHeaders, item);
            }

            // Keys are absolute device positions of the records.
            fileRecordHeaders = fileHeaders;
            return true;

            // Reads one full record straight from the device at the sector's position and stores
            // it under that position. Any failure skips the record.
            static void CreateFileRecordHeaderFromDeviceStream(DeviceStream deviceStream, PartitionBootSector bootSector, ulong currentPosition, uint bytesPerSector, uint bytesPerFileRecord, ConcurrentDictionary<ulong, FileRecordHeaderBase> fileHeaders, uint sectorIndex)
            {
                try {
                    var sectorPosition = currentPosition + sectorIndex * bytesPerSector;
                    deviceStream.Seek(sectorPosition);
                    var record = new byte[(int)bytesPerFileRecord];
                    deviceStream.Read(record, 0, record.Length);
                    var fileRecordHeader = new FileRecordHeaderBase(record, bootSector);
                    fileHeaders[sectorPosition] = fileRecordHeader;
                }
                catch {
                }
            }
        }

        /// <summary>
        /// Copies one record out of the block buffer, parses it and stores it under its absolute
        /// position, which is the block start plus the sector offset. A copy or parse failure skips
        /// the record.
        /// </summary>
        internal static void BuildFileRecord(PartitionBootSector bootSector, byte[] clustersBuffer, ulong currentPosition, uint bytesPerFileRecord, ConcurrentDictionary<ulong, FileRecordHeaderBase> fileHeaders, uint sectorOffset)
        {
            try {
                var record = new byte[(int)bytesPerFileRecord];
                Array.Copy(clustersBuffer, sectorOffset, record, 0, record.Length);
                var fileRecordHeader = new FileRecordHeaderBase(record, bootSector);
                fileHeaders[currentPosition + sectorOffset] = fileRecordHeader;
            }
            catch {
                // ignore unknown or corrupted file record headers
            }
        }
    }
}
