/*
 * Reads a partition as a stream, exposing the sector size, start offset, optional size, current
 * position and remaining size.
 */
using System.IO;

namespace WinFileSearch.Interfaces
{
    internal interface IPartitionStream
    {
        public uint BytesPerSector { get; }
        public ulong PartitionOffset { get; }
        public ulong? PartitionSize { get; }
        public ulong CurrentPosition { get; }

        public ulong GetRemainderSize();
        public int Read(byte[] buffer, int offset, int count);
        /// <summary>
        /// There are two Seek overloads: one takes an unsigned absolute offset, the other a signed
        /// offset relative to a SeekOrigin.
        /// </summary>
        public ulong Seek(ulong offset);
        public long Seek(long offset, SeekOrigin origin);
    }
}
