/*
 * Serves a test's byte array as a read-only partition that starts at offset 0, passing reads and
 * seeks to a MemoryStream and giving its length as the partition size.
 */
using System.IO;
using WinFileSearch.Interfaces;

namespace WinFileSearch.Tests
{
	/// <summary>
	/// A partition read from bytes that a test builds.
	/// </summary>
	internal class MemoryPartitionStream : IPartitionStream
	{
		private readonly MemoryStream _Stream;

		public MemoryPartitionStream(byte[] bytes, uint bytesPerSector = 512)
		{
			// The stream is not writable, so it cannot change the test's bytes.
			_Stream = new MemoryStream(bytes, false);
			BytesPerSector = bytesPerSector;
		}

		public uint BytesPerSector { get; }
		public ulong PartitionOffset => 0;
		public ulong? PartitionSize => (ulong)_Stream.Length;
		public ulong CurrentPosition => (ulong)_Stream.Position;

		public ulong GetRemainderSize() => (ulong)(_Stream.Length - _Stream.Position);
		public int Read(byte[] buffer, int offset, int count) => _Stream.Read(buffer, offset, count);
		/// <summary>
		/// Seeks from the start and returns the new position.
		/// </summary>
		public ulong Seek(ulong offset) => (ulong)_Stream.Seek((long)offset, SeekOrigin.Begin);
		public long Seek(long offset, SeekOrigin origin) => _Stream.Seek(offset, origin);
	}
}
