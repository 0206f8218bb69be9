/*
 * Loads the NTFS master file table record from a partition and reads other file records through
 * its data attributes. ReadFrom reads and validates the boot sector, locates the MFT record, and
 * rejects it unless both a bitmap and data attributes are present. ReadFileRecord maps a record
 * index to a cluster, reads that cluster through the data attribute covering it and parses the
 * bytes as a new header. The bitmap attribute then marks headers as in use, and
 * GetFileRecordOnDisk caches which data attribute covers each record index.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using WinFileSearch.Interfaces;
using WinFileSearch.Properties;

namespace WinFileSearch.NTFS
{
    /// <summary>
    /// https://msdn.microsoft.com/en-us/library/bb470038.aspx
    /// </summary>
    [SuppressMessage("Usage", "CA2213:Disposable fields should be disposed")]
    internal class MasterFileTable : FileRecordHeader
    {
        #region Private members

        /// <summary>
        /// Maps a record index to the data attribute covering it; filled by GetFileRecordOnDisk.
        /// </summary>
        private Dictionary<int, NonResidentAttribute> _FileRecordsOnDisk = new Dictionary<int, NonResidentAttribute>();
        #endregion

        /// <summary>
        /// The MFT record always gets Offset 0.
        /// </summary>
        public MasterFileTable(byte[] buffer, PartitionBootSector boolSector)
            : base(0, buffer, boolSector)
        {
        }

        internal bool GetFileRecordOnDisk(int recordIndex, [MaybeNullWhen(false)] out NonResidentAttribute nonResidentAttribute)
        {
            if (this._FileRecordsOnDisk.TryGetValue(recordIndex, out nonResidentAttribute))
                return true;
            var clusterSize = this.BootSector.GetClusterSize();
            var fileRecordSize = this.BootSector.GetFileRecordSize();
            // Cluster within the MFT that holds the record: record 10 with 1024-byte records and
            // 4096-byte clusters gives 10240 / 4096 = 2.
            var vcn = (Convert.ToUInt64(recordIndex) * fileRecordSize) / clusterSize;
            foreach (var attr in this.GetDataAttributes())
            {
                if (attr is NonResidentAttribute nrAttr && nrAttr.IsInRange(vcn))
                {
                    nonResidentAttribute = nrAttr;
                    this._FileRecordsOnDisk[recordIndex] = nrAttr;
                    return true;
                }
            }
            nonResidentAttribute = null;
            return false;
        }

        internal static MasterFileTable ReadFrom(IPartitionStream partitionStream)
        {
            var bootSector = PartitionBootSector.ReadFrom(partitionStream) ?? throw new BootSectorException(Resources.FailedToReadBootSector);

            if (!bootSector.Validate(out var errors))
                throw new BootSectorException(errors);

            var sectorsPerCluster = Convert.ToUInt64(bootSector.SectorsPerCluster);
            // Start sector of the MFT is its cluster number times sectors per cluster, e.g. 786432
            // * 8 = 6291456.
            var mftStartSector = bootSector.MftStartLcn * sectorsPerCluster;
            var fileRecordSizeSectors = bootSector.GetFileRecordSize() / bootSector.BytesPerSector;
            var mftHeader = bootSector.ReadMasterFileTable(partitionStream, mftStartSector, fileRecordSizeSectors);

            if (mftHeader == null)
                throw new MasterFileTableException(Resources.MissingMFT);

            if (mftHeader.GetBitmapAttribute() == null)
                throw new MasterFileTableException(Resources.MissingBitMapFromMFT);

            if (mftHeader.GetDataAttributes().Count == 0)
                throw new MasterFileTableException(Resources.MissingDataAttributeFromMFT);

            return mftHeader;
        }

        internal FileRecordHeaderBase ReadFileRecord(int recordIndex, IPartitionStream partitionStream)
        {
            ulong clustersPerFileRecord = Convert.ToUInt64(this.BootSector.ClustersPerFileRecord);
            // Counts above 128 (65536 / 512) are replaced by a single cluster.
            if (clustersPerFileRecord > MAX_CLUSTER_COUNT_PER_FILE_RECORD / 512)
                clustersPerFileRecord = 1;

            uint clusterSize = this.BootSector.GetClusterSize();
            uint fileRecordSize = this.BootSector.GetFileRecordSize();
            ulong byteOffset = Convert.ToUInt64(recordIndex) * fileRecordSize;
            ulong vcn = byteOffset / clusterSize;

            foreach (var attr in this.GetDataAttributes())
            {
                if (attr is NonResidentAttribute nrAttr
                    && vcn >= nrAttr.LowVcn && vcn <= nrAttr.HighVcn)
                {
                    if (!nrAttr.TryGetValues(this, partitionStream, vcn, clustersPerFileRecord, out var buffer))
                        throw new FileRecordHeaderException(Resources.FailedToReadFileHeader);
                    byte[] record = new byte[fileRecordSize];
                    // A record smaller than a cluster starts partway into the cluster read: record
                    // 5 with 1024-byte records and 4096-byte clusters has byte offset 5120, vcn 1,
                    // and is copied from offset 1024.
                    if (fileRecordSize >= clusterSize)
                        Array.Copy(buffer, 0, record, 0, fileRecordSize);
                    else
                        Array.Copy(buffer, (long)(byteOffset % clusterSize), record, 0, fileRecordSize);
                    // The copy goes through the fixup constructor and, as a base header, has no
                    // Subnodes fallback.
                    return new FileRecordHeaderBase(record, this.BootSector);
                }
            }
            throw new FileRecordHeaderException(Resources.FailedToReadFileHeader);
        }

        internal void SetAreFileRecordsInUse(IEnumerable<FileRecordHeaderBase> fileRecordHeaders, IPartitionStream partitionStream)
        {

            // The MFT bitmap has one bit per record; bit n is read for record number n.
            var bitmapAttr = this.GetBitmapAttribute();
            var buffer = this.GetAttributeValues(partitionStream, bitmapAttr);

            // The bitmap is read once for the whole batch; a header without MFTRecordNumber
            // converts to bit 0.
            foreach (var item in fileRecordHeaders)
                item.IsInUse = AttributeBitmap.Bitset(buffer, Convert.ToInt32(item.MFTRecordNumber));
        }

        /// <summary>
        /// Single-record form of the method above; it rereads the bitmap on each call.
        /// </summary>
        internal void SetIsFileRecordInUse(FileRecordHeader fileRecordHeader, IPartitionStream partitionStream)
        {
            var bitmapAttr = this.GetBitmapAttribute();
            var buffer = this.GetAttributeValues(partitionStream, bitmapAttr);

            fileRecordHeader.IsInUse = AttributeBitmap.Bitset(buffer, Convert.ToInt32(fileRecordHeader.MFTRecordNumber));
        }
    }

    internal class MasterFileTableException : FileRecordHeaderException
    {
        public MasterFileTableException(string error) : base(error)
        {
        }
    }
}
