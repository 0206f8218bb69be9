using System;
using System.Collections.Generic;
using System.IO;
using WinFileSearch.Interfaces;
using Res = WinFileSearch.Properties.Resources;

namespace WinFileSearch.NTFS
{
    /// <summary>
    /// An attribute whose value lies in clusters of the partition, found through its data runs
    /// (the mapping pairs), which cover the virtual clusters LowVcn to HighVcn.
    /// </summary>
    class NonResidentAttribute : Attribute
    {
        /// <summary>
        /// One data run: ClusterCount clusters from Lcn on, or a sparse run of zeros when Lcn is
        /// null.
        /// </summary>
        public record DataRun(ulong? Lcn, ulong ClusterCount);

        public ulong LowVcn { get; private set; }

        public ulong HighVcn { get; private set; }

        public ulong AllocatedSize { get; private set; }

        public ulong DataSize { get; private set; }

        public IReadOnlyList<DataRun> DataRuns { get; private set; }

        public NonResidentAttribute(ReadOnlySpan<byte> buffer, int offset) : base(buffer, offset)
        {
            LowVcn = BitConverter.ToUInt64(buffer.Slice(16, 8));
            HighVcn = BitConverter.ToUInt64(buffer.Slice(24, 8));
            ushort dataRunOffset = BitConverter.ToUInt16(buffer.Slice(32, 2));
            AllocatedSize = BitConverter.ToUInt64(buffer.Slice(40, 8));
            DataSize = BitConverter.ToUInt64(buffer.Slice(48, 8));

            if (dataRunOffset > Length || Length > buffer.Length)
            {
                throw new ArgumentException(Res.IsBeyondEndOfAttribute);
            }

            DataRuns = ReadDataRuns(buffer[dataRunOffset..(int)Length]);
        }

        /// <summary>
        /// Each run starts with a byte whose low half gives the size of the cluster count and high
        /// half the size of the offset, in bytes. The offset is signed and relative to the previous
        /// run's start; no offset means a sparse run. A zero byte ends the list.
        /// </summary>
        private static List<DataRun> ReadDataRuns(ReadOnlySpan<byte> runs)
        {
            var dataRuns = new List<DataRun>();
            long lcn = 0;
            int i = 0;
            while (i < runs.Length && runs[i] != 0)
            {
                int countSize = runs[i] & 0x0F;
                int offsetSize = runs[i] >> 4;
                i++;
                if (countSize == 0 || countSize > 8 || offsetSize > 8 || i + countSize + offsetSize > runs.Length)
                {
                    throw new ArgumentException(Res.IsBeyondEndOfAttribute);
                }

                ulong clusterCount = 0;
                for (int k = 0; k < countSize; k++)
                {
                    clusterCount |= (ulong)runs[i + k] << (8 * k);
                }
                i += countSize;

                if (offsetSize == 0)
                {
                    dataRuns.Add(new DataRun(null, clusterCount));
                    continue;
                }

                long delta = 0;
                for (int k = 0; k < offsetSize; k++)
                {
                    delta |= (long)runs[i + k] << (8 * k);
                }
                if (offsetSize < 8 && (runs[i + offsetSize - 1] & 0x80) != 0)
                {
                    delta |= -1L << (8 * offsetSize);
                }
                i += offsetSize;

                lcn += delta;
                dataRuns.Add(new DataRun((ulong)lcn, clusterCount));
            }

            return dataRuns;
        }

        public bool IsInRange(ulong vcn) => vcn >= LowVcn && vcn <= HighVcn;

        /// <summary>
        /// Reads the whole value; for the first extent of an attribute it is cut to the data size.
        /// </summary>
        public bool TryGetValues(FileRecordHeaderBase fileRecordHeader, IPartitionStream partitionStream, out byte[] values)
        {
            ulong clusterCount = HighVcn + 1 - LowVcn;
            if (clusterCount * fileRecordHeader.BootSector.GetClusterSize() > int.MaxValue)
            {
                throw new IOException(Res.ExceededSupportedFileSize);
            }

            if (!TryGetValues(fileRecordHeader, partitionStream, LowVcn, clusterCount, out values))
            {
                return false;
            }

            if (LowVcn == 0 && DataSize < (ulong)values.Length)
            {
                Array.Resize(ref values, (int)DataSize);
            }
            return true;
        }

        /// <summary>
        /// Reads clusterCount clusters from the virtual cluster vcn on; sparse clusters read as
        /// zeros. False when a cluster is outside the runs or cannot be read.
        /// </summary>
        public bool TryGetValues(FileRecordHeaderBase fileRecordHeader, IPartitionStream partitionStream, ulong vcn, ulong clusterCount, out byte[] values)
        {
            var bootSector = fileRecordHeader.BootSector;
            uint clusterSize = bootSector.GetClusterSize();
            values = new byte[clusterCount * clusterSize];

            ulong runVcn = LowVcn;
            ulong done = 0;
            foreach (var run in DataRuns)
            {
                if (done == clusterCount)
                {
                    break;
                }

                ulong nextVcn = vcn + done;
                if (nextVcn >= runVcn && nextVcn < runVcn + run.ClusterCount)
                {
                    ulong start = nextVcn - runVcn;
                    ulong count = Math.Min(run.ClusterCount - start, clusterCount - done);
                    if (run.Lcn is ulong lcn && !bootSector.ReadClusters(partitionStream, lcn + start, count, values, (int)(done * clusterSize)))
                    {
                        return false;
                    }
                    done += count;
                }
                runVcn += run.ClusterCount;
            }

            return done == clusterCount;
        }

        /// <summary>
        /// Byte offset in the partition of the given virtual cluster of this extent; null when it
        /// is sparse or outside the runs.
        /// </summary>
        public ulong? GetValuesOffsetOnDisk(FileRecordHeaderBase fileRecordHeader, uint vcn)
        {
            ulong runVcn = LowVcn;
            foreach (var run in DataRuns)
            {
                if (vcn >= runVcn && vcn < runVcn + run.ClusterCount)
                {
                    return run.Lcn is ulong lcn ? (lcn + vcn - runVcn) * fileRecordHeader.BootSector.GetClusterSize() : null;
                }
                runVcn += run.ClusterCount;
            }
            return null;
        }

        internal override ulong GetDataSize() => DataSize;

        internal override ulong GetAllocatedDataSize() => AllocatedSize;

        /// <summary>
        /// Copies this extent's clusters a few at a time; the first extent stops at the data size.
        /// </summary>
        internal override void CopyData(IPartitionStream sourceStream, FileRecordHeader fileRecordHeader, Stream targetStream)
        {
            const ulong clustersPerRead = 64;
            ulong remaining = LowVcn == 0 ? DataSize : ulong.MaxValue;
            for (ulong vcn = LowVcn; vcn <= HighVcn && remaining > 0; vcn += clustersPerRead)
            {
                ulong count = Math.Min(clustersPerRead, HighVcn + 1 - vcn);
                if (!TryGetValues(fileRecordHeader, sourceStream, vcn, count, out var buffer))
                {
                    throw new IOException(string.Format(Res.FailedToReadCluster, vcn));
                }

                int length = (int)Math.Min(remaining, (ulong)buffer.Length);
                targetStream.Write(buffer, 0, length);
                remaining -= (ulong)length;
            }
        }
    }
}
