/*
 * Tests the NTFS readers on a boot sector and records built byte by byte. FileRecord lays out one
 * file record with resident attributes, a three-run non-resident $DATA and an update sequence.
 * Other tests reuse it, add a $BITMAP, or build index nodes with IndexEntries and Node.
 */
using System.Text;
using WinFileSearch.NTFS;
using Xunit;
using static WinFileSearch.Tests.Bytes;

namespace WinFileSearch.Tests
{
	public class NtfsTests
	{
		private const int Sector = 512;
		/// <summary>
		/// Record 5, with sequence number 5 in the top 16 bits.
		/// </summary>
		private const ulong RootReference = 5UL | 5UL << 48;

		/// <summary>
		/// 512-byte sectors and clusters, 1024-byte file records (0xF6).
		/// </summary>
		private static byte[] BootSectorBytes()
		{
			var s = new byte[Sector];
			s[0] = 0xEB; s[1] = 0x52; s[2] = 0x90;
			Encoding.ASCII.GetBytes("NTFS    ").CopyTo(s, 3);
			Put16(s, 11, Sector); s[13] = 1; s[21] = 0xF8;
			// 16 sectors in all, with the MFT at cluster 4 and its mirror at cluster 8.
			Put64(s, 40, 16); Put64(s, 48, 4); Put64(s, 56, 8);
			s[64] = 0xF6; s[68] = 0x01;
			s[510] = 0x55; s[511] = 0xAA;
			return s;
		}

		private static PartitionBootSector BootSector() => new(BootSectorBytes());

		private static byte[] FileName(string name, ulong parent, uint attributes)
		{
			// Parent at 0, times at 0x08 and 0x10, real size at 0x30, attributes at 0x38, name
			// length in characters at 0x40, then the UTF-16 name at 0x42.
			var value = new byte[0x42 + name.Length * 2];
			Put64(value, 0x00, parent);
			Put64(value, 0x08, 133000000000000000);
			Put64(value, 0x10, 133000000000000001);
			Put64(value, 0x30, 1800);
			Put32(value, 0x38, attributes);
			value[0x40] = (byte)name.Length;
			value[0x41] = 1;
			Encoding.Unicode.GetBytes(name).CopyTo(value, 0x42);
			return value;
		}

		private static int PutResident(byte[] record, int offset, int type, byte[] value)
		{
			// Rounds the 24-byte header plus the value up to 8: a 48-byte value gives 72, and the
			// 76-byte $FILE_NAME of a.txt gives 104.
			int length = (24 + value.Length + 7) & ~7;
			Put32(record, offset, (uint)type); Put32(record, offset + 4, (uint)length);
			Put32(record, offset + 16, (uint)value.Length); Put16(record, offset + 20, 24);
			value.CopyTo(record, offset + 24);
			return offset + length;
		}

		/// <summary>
		/// A file record of "a.txt" in the root: $STANDARD_INFORMATION, $FILE_NAME, and a $DATA of
		/// 1800 bytes in four clusters: 10-11, a sparse one, then 6 (offset -4).
		/// </summary>
		private static byte[] FileRecord(ushort flags)
		{
			var record = new byte[1024];
			Encoding.ASCII.GetBytes("FILE").CopyTo(record, 0);
			Put16(record, 4, 0x30); Put16(record, 6, 3);
			Put16(record, 16, 1); Put16(record, 18, 1); Put16(record, 20, 0x38); Put16(record, 22, flags);
			// Update sequence at 0x30 with three words, sequence 1, one link, attributes from
			// 0x38, 1024 bytes allocated and record number 64 at 44.
			Put32(record, 28, 1024); Put32(record, 44, 64);

			int offset = PutResident(record, 0x38, 0x10, new byte[48]);
			offset = PutResident(record, offset, 0x30, FileName("a.txt", RootReference, 0x20));
			// 0x38 + 72 + 104 = 232: the 80-byte non-resident $DATA covers VCNs 0 to 3 with runs
			// at 64, and the record ends at 312 (0x138).
			Put32(record, offset, 0x80); Put32(record, offset + 4, 80); record[offset + 8] = 1;
			Put64(record, offset + 24, 3); Put16(record, offset + 32, 64);
			Put64(record, offset + 40, 2048); Put64(record, offset + 48, 1800);
			// 0x11 reads one count byte and one offset byte: 2 clusters at LCN 10. 0x01 has no
			// offset, giving one sparse cluster. 0xFC is -4, so LCN 10 - 4 = 6. 0x00 ends the
			// list.
			new byte[] { 0x11, 0x02, 0x0A, 0x01, 0x01, 0x11, 0x01, 0xFC, 0x00 }.CopyTo(record, offset + 64);
			Put32(record, offset + 80, 0xFFFFFFFF);

			// Update sequence: every sector ends with 0x0001, and the array keeps the real bytes.
			Put16(record, 0x30, 0x0001);
			// The saved 0xCDAB goes back into bytes 510 and 511 as 0xAB then 0xCD, which the fixup
			// test reads.
			Put16(record, 0x32, 0xCDAB); Put16(record, 510, 0x0001);
			Put16(record, 0x34, 0x0000); Put16(record, 1022, 0x0001);
			return record;
		}

		[Fact]
		public void BootSectorParses()
		{
			var buffer = new byte[2 * Sector];
			BootSectorBytes().CopyTo(buffer, Sector);

			// The sector sits 512 bytes into the buffer with base 4096, so PartitionOffset 4608 is
			// expected.
			Assert.True(PartitionBootSector.TryGet(buffer, Sector, Sector, 4096, 1 << 20, out var bootSector));
			Assert.Equal(4096UL + Sector, bootSector.PartitionOffset);
			Assert.Equal(1024U, bootSector.GetFileRecordSize());
			Assert.Equal(4UL, bootSector.MftStartLcn);
		}

		[Fact]
		public void FoundPartitionSizeIsInBytes()
		{
			var partition = BootSector().CreateDeletedPartition(new MemoryPartitionStream(new byte[16 * Sector]), null!);

			Assert.Equal(16UL * Sector, partition.Size);
		}

		[Fact]
		public void FileRecordGivesItsAttributesAfterTheFixup()
		{
			var header = new FileRecordHeader(0, FileRecord(FileRecordHeaderBase.Flags_InUse), BootSector());

			Assert.Equal(0xAB, header.Buffer[510]);
			Assert.Equal(0xCD, header.Buffer[511]);
			Assert.NotNull(header.GetStandardInfoAttribute());
			var fileName = header.GetFileNameAttribute();
			Assert.Equal("a.txt", fileName.Name);
			Assert.Equal(RootReference, fileName.DirectoryFileReferenceNumber);
			var data = Assert.IsType<NonResidentAttribute>(Assert.Single(header.GetDataAttributes()));
			Assert.Equal(1800UL, header.GetDataSize());
			Assert.Equal(new NonResidentAttribute.DataRun[] { new(10, 2), new(null, 1), new(6, 1) }, data.DataRuns);
			// VCN 3 lies in the run at LCN 6, giving 6 * 512 bytes; VCN 2 is sparse and has no
			// offset.
			Assert.Equal(6UL * Sector, data.GetValuesOffsetOnDisk(header, 3));
			Assert.Null(data.GetValuesOffsetOnDisk(header, 2));
		}

		[Fact]
		public void TornRecordIsRejected()
		{
			var record = FileRecord(FileRecordHeaderBase.Flags_InUse);
			Put16(record, 1022, 0x0002);

			Assert.Throws<FileRecordHeaderException>(() => new FileRecordHeader(0, record, BootSector()));
		}

		[Fact]
		public void DataIsCopiedFromItsRunsWithTheSparseRunAsZeros()
		{
			var header = new FileRecordHeader(0, FileRecord(0), BootSector());
			var partition = new byte[16 * Sector];
			for (int i = 0; i < 2 * Sector; i++)
				partition[10 * Sector + i] = (byte)(i % 253);
			for (int i = 0; i < Sector; i++)
				partition[6 * Sector + i] = (byte)(i % 7 + 1);
			var target = new MemoryStream();

			header.GetDataAttributes()[0].CopyData(new MemoryPartitionStream(partition), header, target);

			// CopyData reads all four clusters in one step and, as LowVcn is 0, writes 1800 of the
			// 2048 bytes: 1024 from LCN 10, 512 zeros, then 264 from LCN 6.
			var expected = partition.AsSpan(10 * Sector, 2 * Sector).ToArray().Concat(new byte[Sector]).Concat(partition.AsSpan(6 * Sector, 264).ToArray());
			Assert.Equal(expected, target.ToArray());
		}

		[Fact]
		public void RecordWithoutInUseFlagIsDeleted()
		{
			var fileName = new AttributeFileName(FileName("a.txt", RootReference, 0x20));
			foreach (var (flags, inUse) in new[] { ((ushort)0, false), (FileRecordHeaderBase.Flags_InUse, true) })
			{
				IDeletedFile file = new DeletedFileInfo(null!, new DirectoryEntry(fileName), 1, null!, null!, true);
				file.Update(new FileRecordHeader(0, FileRecord(flags), BootSector()), true);

				Assert.Equal(inUse, ((Interfaces.IFile)file).IsInUse);
			}
		}

		/// <summary>
		/// The record of FileRecord, numbered 64, with a $BITMAP in which only bit 64 is set.
		/// </summary>
		private static byte[] MftRecord()
		{
			var record = FileRecord(FileRecordHeaderBase.Flags_InUse);
			var bitmap = new byte[9];
			bitmap[8] = 0x01;
			// The $BITMAP at 0x138 overwrites the end marker and takes 24 + 9, rounded to 40,
			// bytes before a new marker; bit 0 of byte 8 is bit 64.
			Put32(record, PutResident(record, 0x138, 0xB0, bitmap), 0xFFFFFFFF);
			return record;
		}

		[Fact]
		public void MftBitmapMarksARecordByItsNumber()
		{
			var mft = new MasterFileTable(MftRecord(), BootSector());
			// This record has no in-use flag, so only bitmap bit 64 can mark it in use.
			var header = new FileRecordHeader(0, FileRecord(0), BootSector());

			mft.SetIsFileRecordInUse(header, null!);

			Assert.True(header.IsInUse);
		}

		[Fact]
		public void MftMirrorIsReadWhenThePrimaryIsCutShort()
		{
			var sector = BootSectorBytes();
			// MFT cluster 100 lies past the 16-sector partition; the record copy sits at sector 8,
			// the mirror cluster.
			Put64(sector, 48, 100);
			var partition = new byte[16 * Sector];
			MftRecord().CopyTo(partition, 8 * Sector);

			var found = new PartitionBootSector(sector).CreateDeletedPartition(new MemoryPartitionStream(partition), null!);

			Assert.NotNull(found.MFT);
		}

		private static byte[] IndexEntries(params (string Name, ulong Reference, uint Attributes)[] files)
		{
			var entries = new List<byte>();
			foreach (var (name, reference, attributes) in files)
			{
				var key = FileName(name, RootReference, attributes);
				var entry = new byte[(16 + key.Length + 7) & ~7];
				// Reference, length rounded up to 8, key length, then the key from byte 16; a
				// 16-byte entry flagged 0x02 ends the list.
				Put64(entry, 0, reference); Put16(entry, 8, entry.Length); Put16(entry, 10, key.Length);
				key.CopyTo(entry, 16);
				entries.AddRange(entry);
			}
			var last = new byte[16];
			Put16(last, 8, 16); last[12] = 0x02;
			entries.AddRange(last);
			return entries.ToArray();
		}

		private static byte[] Node(byte[] entries, int allocated)
		{
			var node = new byte[16 + entries.Length];
			// Entries start 16 bytes after the node header, and the used size, counted from the
			// header, is the whole node.
			Put32(node, 0, 16); Put32(node, 4, (uint)node.Length); Put32(node, 8, (uint)allocated);
			entries.CopyTo(node, 16);
			return node;
		}

		[Fact]
		public void IndexRootAndIndexRecordGiveTheirEntries()
		{
			var root = new byte[16].Concat(Node(IndexEntries(("docs", 64UL | 1UL << 48, 0x10000000)), 0)).ToArray();

			var entry = Assert.Single(new AttributeIndexRoot(root).DirectoryIndex.DirectoryEntries);
			Assert.Equal("docs", entry.Name!.Name);
			Assert.Equal(64UL | 1UL << 48, entry.FileReferenceNumber);
			Assert.True(entry.IsDirectory());

			var record = new byte[1024];
			Encoding.ASCII.GetBytes("INDX").CopyTo(record, 0);
			Put16(record, 4, 0x28); Put16(record, 6, 3);
			Node(IndexEntries(("b.txt", 70, 0x20)), 1024 - 0x18).CopyTo(record, 0x18);
			// Check value 7 goes at 0x28, the real bytes of 510 and 511 are saved at 0x2A, and
			// both sector ends are set to 7.
			Put16(record, 0x28, 0x0007); Put16(record, 0x2A, BitConverter.ToUInt16(record, 510)); Put16(record, 510, 0x0007); Put16(record, 1022, 0x0007);

			var file = Assert.Single(new AttributeIndexAllocation(record.Concat(new byte[1024]).ToArray()).DirectoryIndex.DirectoryEntries);
			Assert.Equal("b.txt", file.Name!.Name);
			Assert.False(file.IsDirectory());

			// The changed sector end no longer matches the check value, so the record is rejected.
			record[1022] = 0;
			Assert.Throws<InvalidDirectoryIndexException>(() => new AttributeIndexAllocation(record));
		}

		[Fact]
		public void UnresolvedParentIsTheChildWithinTheTimeWindow()
		{
			var entries = IndexEntries(("a", 0, 0x10000000), ("b", 0, 0x10000000));
			// Moves the creation time of "a", at key offset 0x08 of the first entry, 5 ticks
			// later. "b" keeps the times given to FindDeletedDirectory and is expected.
			Put64(entries, 16 + 0x08, 133000000000000005);
			var rootName = new AttributeFileName(FileName(".", RootReference, 0x10000000));
			var root = new RootDeletedDirectoryInfo(null!, null!, rootName, new AttributeIndexRoot(new byte[16].Concat(Node(entries, 0)).ToArray()), [], false);

			var parent = root.FindDeletedDirectory(99, 133000000000000000, 133000000000000001);

			Assert.Equal("b", parent!.DirectoryEntryName.Name);
		}
	}
}
