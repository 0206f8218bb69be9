/*
 * Parses the 32-byte stream extension entry; EntrySet reads its flags for the chain test,
 * FirstCluster as the start cluster and DataLength as the size.
 */
namespace WinFileSearch.FAT
{
	internal class StreamExtensionEntry
	{
		public byte EntryType { get; private set; }
		public byte GeneralSecondaryFlags { get; private set; }
		public byte Reserved1 { get; private set; }
		public byte NameLength { get; private set; }
		public ushort NameHash { get; private set; }
		public ushort Reserved2 { get; private set; }
		/// <summary>
		/// Two lengths are kept, ValidDataLength at offset 8 and DataLength at offset 24, and
		/// EntrySet reports only DataLength as the file size.
		/// </summary>
		public ulong ValidDataLength { get; private set; }
		public uint Reserved3 { get; private set; }
		public uint FirstCluster { get; private set; }
		public ulong DataLength { get; private set; }
		public StreamExtensionEntry(System.ReadOnlySpan<byte> buffer)
		{
			EntryType = buffer[0];
			GeneralSecondaryFlags = buffer[1];
			Reserved1 = buffer[2];
			NameLength = buffer[3];
			NameHash = System.BitConverter.ToUInt16(buffer.Slice(4, 2));
			Reserved2 = System.BitConverter.ToUInt16(buffer.Slice(6, 2));
			ValidDataLength = System.BitConverter.ToUInt64(buffer.Slice(8, 8));
			Reserved3 = System.BitConverter.ToUInt32(buffer.Slice(16, 4));
			FirstCluster = System.BitConverter.ToUInt32(buffer.Slice(20, 4));
			DataLength = System.BitConverter.ToUInt64(buffer.Slice(24, 8));
		}
	}
}
