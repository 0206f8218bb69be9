/*
 * Tests the FAT12, FAT16, FAT32 and exFAT readers on boot sectors and volumes built byte by byte
 * and served through MemoryPartitionStream. Fat16Image and Fat32Image lay out small whole volumes.
 * Tests that read directories or files first seek to the FAT offset and call ReadFAT. Other tests
 * check timestamps, exFAT flags and cluster ownership on single records.
 */
using System.Text;
using WinFileSearch.FAT;
using Xunit;
using static WinFileSearch.Tests.Bytes;

namespace WinFileSearch.Tests
{
	public class FatTests
	{
		private const int Sector = 512;

		private static void PutText(byte[] b, int offset, string text) => Encoding.ASCII.GetBytes(text).CopyTo(b, offset);

		private static byte[] Fat16BootSector()
		{
			var s = new byte[Sector];
			s[0] = 0xEB; s[1] = 0x3C; s[2] = 0x90;
			PutText(s, 3, "MSDOS5.0");
			// Parameter block: 512 bytes a sector, 1 sector a cluster, 1 reserved sector, 2 FATs
			// of 1 sector, 16 root entries (one sector) and 64 sectors. Cluster 2 thus starts at
			// sector 1 + 2 + 1 = 4, as asserted.
			Put16(s, 11, Sector); s[13] = 1; Put16(s, 14, 1); s[16] = 2; Put16(s, 17, 16); Put16(s, 19, 64); s[21] = 0xF8; Put16(s, 22, 1);
			PutText(s, 43, "NO NAME    "); PutText(s, 54, "FAT16   ");
			s[510] = 0x55; s[511] = 0xAA;
			return s;
		}

		private static byte[] Fat32BootSector()
		{
			var s = new byte[Sector];
			s[0] = 0xEB; s[1] = 0x58; s[2] = 0x90;
			PutText(s, 3, "MSDOS5.0");
			// 8 sectors per cluster give the asserted 4096-byte clusters, with 32 reserved sectors
			// and 2 FATs; the 32-bit fields then give 700000 sectors, 680 sectors per FAT and root
			// cluster 2.
			Put16(s, 11, Sector); s[13] = 8; Put16(s, 14, 32); s[16] = 2; s[21] = 0xF8;
			Put32(s, 32, 700000); Put32(s, 36, 680); Put32(s, 44, 2);
			PutText(s, 82, "FAT32   ");
			s[510] = 0x55; s[511] = 0xAA;
			return s;
		}

		private static byte[] ExFatBootSector()
		{
			var s = new byte[Sector];
			s[0] = 0xEB; s[1] = 0x76; s[2] = 0x90;
			PutText(s, 3, "EXFAT   ");
			// exFAT fields: 65536 sectors, the FAT at sector 128 for 8 sectors, the cluster heap
			// at 256 with 1000 clusters and the root in cluster 4. Shifts 9 and 3 give 512-byte
			// sectors and 4096-byte clusters. The volume flags at 106 stay zero, which the exFAT
			// flag test expects to read as clean.
			Put32(s, 72, 65536); Put32(s, 80, 128); Put32(s, 84, 8); Put32(s, 88, 256); Put32(s, 92, 1000); Put32(s, 96, 4);
			s[108] = 9; s[109] = 3; s[110] = 1;
			s[510] = 0x55; s[511] = 0xAA;
			return s;
		}

		private static bool TryGetAtSecondSector(byte[] sector, out BootSector? bootSector)
		{
			var buffer = new byte[2 * Sector];
			sector.CopyTo(buffer, Sector);
			// The sector lies 512 bytes into the buffer and the fourth argument is 4096, so
			// PartitionOffset is expected to be 4096 + 512.
			return BootSector.TryGet(buffer, Sector, Sector, 4096, 1 << 30, out bootSector);
		}

		[Fact]
		public void BootSectorsGiveTheirParameterBlocks()
		{
			Assert.True(TryGetAtSecondSector(Fat16BootSector(), out var fat16));
			var block16 = Assert.IsType<BiosParameterBlock>(fat16!.BiosParameterBlock);
			Assert.Equal(4096UL + Sector, fat16.PartitionOffset);
			Assert.Equal(64UL, block16.GetSectorCount());
			Assert.Equal(4UL * Sector, block16.GetOffset(2));

			Assert.True(TryGetAtSecondSector(Fat32BootSector(), out var fat32));
			var block32 = Assert.IsType<BiosParameterBlock32>(fat32!.BiosParameterBlock);
			Assert.Equal(2U, block32.GetRootCluster());
			Assert.Equal(680U, block32.GetSectorsPerFAT());
			Assert.Equal(4096U, fat32.GetClusterSize());

			Assert.True(TryGetAtSecondSector(ExFatBootSector(), out var exFat));
			IBiosParameterBlock blockEx = Assert.IsType<ExBiosParameterBlock>(exFat!.BiosParameterBlock);
			Assert.Equal(4U, blockEx.GetRootCluster());
			Assert.Equal(65536UL, blockEx.GetSectorCount());
			Assert.Equal(4096U, exFat.GetClusterSize());
		}

		[Fact]
		public void Fat12TablePacksTwoEntriesInThreeBytes()
		{
			var image = new byte[4 * Sector];
			Fat16BootSector().CopyTo(image, 0);
			PutText(image, 54, "FAT12   ");
			// FAT12 packs two 12-bit entries in three bytes: F8 FF FF give 0xFF8 and 0xFFF, and 03
			// 40 00, read as 0x004003, give 0x003 and 0x004.
			new byte[] { 0xF8, 0xFF, 0xFF, 0x03, 0x40, 0x00 }.CopyTo(image, Sector);
			var block = Assert.IsType<BiosParameterBlock>(new BootSector(new ReadOnlySpan<byte>(image, 0, Sector)).BiosParameterBlock);
			var stream = new MemoryPartitionStream(image);
			stream.Seek(Sector);

			block.ReadFAT(stream);

			Assert.Equal(new uint?[] { 0xFF8, 0xFFF, 0x003, 0x004 }, Enumerable.Range(0, 4).Select(block.GetFat));
		}

		[Fact]
		public void SectorWithoutEndMarkIsNoBootSector()
		{
			var sector = Fat16BootSector();
			// Clearing the last byte breaks the 0x55 0xAA end mark, so TryGet must fail.
			sector[511] = 0;

			Assert.False(TryGetAtSecondSector(sector, out _));
		}

		/// <summary>
		/// FAT16, one sector a cluster: boot sector, two FATs, the root (16 entries), then cluster 2
		/// on. The root holds a label and the folder DOCS (cluster 2); DOCS holds "Long name.txt"
		/// (cluster 3, 10 bytes) and a deleted "eleted.txt" of 600 bytes in clusters 4 and 5, whose
		/// chain is cleared.
		/// </summary>
		internal static (byte[] Image, BootSector BootSector) Fat16Image()
		{
			var image = new byte[64 * Sector];
			Fat16BootSector().CopyTo(image, 0);
			// Entries 0 and 1 are reserved, and clusters 2 (DOCS) and 3 (the long-named file) end
			// their chains. Clusters 4 and 5 stay free, as the deleted file's cleared chain. The
			// same table goes into both copies.
			var fat = new ushort[] { 0xFFF8, 0xFFFF, 0xFFFF, 0xFFFF, 0, 0 };
			for (int copy = 1; copy <= 2; copy++)
				for (int i = 0; i < fat.Length; i++)
					Put16(image, copy * Sector + i * 2, fat[i]);

			int root = 3 * Sector;
			// Attribute 0x08 marks the volume label; DOCS has attribute 0x10 and first cluster 2
			// at byte 26.
			PutText(image, root, "MYDISK     "); image[root + 11] = 0x08;
			PutText(image, root + 32, "DOCS       "); image[root + 32 + 11] = 0x10; Put16(image, root + 32 + 26, 2);

			int docs = 4 * Sector;
			PutText(image, docs, ".          "); image[docs + 11] = 0x10; Put16(image, docs + 26, 2);
			PutText(image, docs + 32, "..         "); image[docs + 32 + 11] = 0x10;
			int lfn = docs + 64;
			// 0x41 is sequence 1 flagged as the last long-name entry, and attribute 0x0F marks a
			// long name; the 13 UTF-16 characters go 5, 6 and 2 at bytes 1, 14 and 28.
			image[lfn] = 0x41; image[lfn + 11] = 0x0F;
			var name = Encoding.Unicode.GetBytes("Long name.txt");
			Array.Copy(name, 0, image, lfn + 1, 10); Array.Copy(name, 10, image, lfn + 14, 12); Array.Copy(name, 22, image, lfn + 28, 4);
			PutText(image, docs + 96, "LONGNA~1TXT"); image[docs + 96 + 11] = 0x20; Put16(image, docs + 96 + 26, 3); Put32(image, docs + 96 + 28, 10);
			// 0xE5 marks the entry deleted and replaces its first letter, so "_eleted.txt" is
			// expected; cluster 4 and size 600 remain.
			PutText(image, docs + 128, "XELETED TXT"); image[docs + 128] = 0xE5; image[docs + 128 + 11] = 0x20; Put16(image, docs + 128 + 26, 4); Put32(image, docs + 128 + 28, 600);

			PutText(image, 5 * Sector, "0123456789");
			for (int i = 0; i < 2 * Sector; i++)
				image[6 * Sector + i] = (byte)(i % 251);

			return (image, new BootSector(new ReadOnlySpan<byte>(image, 0, Sector)) { PartitionOffset = 0 });
		}

		[Fact]
		public void DirectoryClusterGivesItsFilesDeletedOnesAndLongNamesIncluded()
		{
			var (image, bootSector) = Fat16Image();
			var stream = new MemoryPartitionStream(image);
			var block = bootSector.BiosParameterBlock;
			stream.Seek(block.GetFatOffsetInBytes());
			block.ReadFAT(stream);
			var progress = new LoadingProgress(bootSector.GetClusterCount(), new Dictionary<uint, IClusterOwner>());

			var root = block.ReadRootDirectoryEntries(stream, bootSector, progress);
			Assert.Contains(root, e => e.IsVolumeLabel() && e.Name == "MYDISK");
			var docs = Assert.Single(root, e => e.IsDirectory());
			Assert.Equal("docs", docs.Name);

			var entries = block.ReadDirectoryEntries(stream, bootSector, docs, docs.FirstCluster, progress);
			var longName = Assert.Single(entries, e => e.Name == "Long name.txt");
			Assert.True(longName.IsUsed);
			Assert.Equal(10UL, longName.FileSize);
			var deleted = Assert.Single(entries, e => e.Name == "_eleted.txt");
			Assert.False(deleted.IsUsed);
			Assert.Equal(4U, deleted.FirstCluster);
		}

		[Fact]
		public void DeletedFileIsCopiedFromItsClearedClusterChain()
		{
			var (image, bootSector) = Fat16Image();
			var stream = new MemoryPartitionStream(image);
			stream.Seek(bootSector.BiosParameterBlock.GetFatOffsetInBytes());
			bootSector.BiosParameterBlock.ReadFAT(stream);
			// The deleted entry comes from its 32-byte record at DOCS offset 128, with isUsed
			// false.
			var entry = new DirectoryEntry(new ReadOnlySpan<byte>(image, 4 * Sector + 128, 32), [], false);
			var partition = new DeletedFatPartitionInfo(null!, bootSector, []);
			var file = new DeletedFileInfo(partition, entry, 1, null!, null!);
			var target = new MemoryStream();

			file.CopyTo(stream, target);

			// With the chain cleared, the expected 600 bytes are all of cluster 4 and the first 88
			// bytes of cluster 5, the next cluster on disk.
			Assert.Equal(image.AsSpan(6 * Sector, 600).ToArray(), target.ToArray());
		}

		/// <summary>
		/// FAT32, one sector a cluster: 2 reserved sectors, the FAT copies, then cluster 2, the root,
		/// which holds README.TXT. Entry 1 of the FAT has its clean-shutdown bit cleared.
		/// </summary>
		private static (byte[] Image, BootSector BootSector) Fat32Image(int fats, int length)
		{
			var image = new byte[length];
			var s = Fat32BootSector();
			// One sector a cluster, 2 reserved sectors and 1 sector per FAT put the copies from
			// sector 2 on and the root, cluster 2, at sector 2 + fats.
			s[13] = 1; Put16(s, 14, 2); s[16] = (byte)fats; Put32(s, 36, 1);
			s.CopyTo(image, 0);
			// Only copies that fit whole in length are written, so a test can cut the image inside
			// a copy.
			for (int copy = 0; copy < fats && (2 + copy + 1) * Sector <= length; copy++)
			{
				// Entry 1 has bit 27, the clean-shutdown bit, cleared; entry 2 ends the root's
				// chain.
				Put32(image, (2 + copy) * Sector, 0x0FFFFFF8); Put32(image, (2 + copy) * Sector + 4, 0x07FFFFFF); Put32(image, (2 + copy) * Sector + 8, 0x0FFFFFFF);
			}
			if ((2 + fats + 1) * Sector <= length)
			{
				PutText(image, (2 + fats) * Sector, "README  TXT"); image[(2 + fats) * Sector + 11] = 0x20;
			}
			return (image, new BootSector(new ReadOnlySpan<byte>(image, 0, Sector)) { PartitionOffset = 0 });
		}

		[Fact]
		public void DirtyVolumeChainsStillEndAtTheEndMark()
		{
			var (image16, bootSector16) = Fat16Image();
			// Entry 1 of both FAT16 copies loses bit 15, the clean-shutdown bit, yet the DOCS
			// chain must still end at its 0xFFFF mark.
			Put16(image16, Sector + 2, 0x7FFF); Put16(image16, 2 * Sector + 2, 0x7FFF);
			var stream16 = new MemoryPartitionStream(image16);
			var block16 = bootSector16.BiosParameterBlock;
			stream16.Seek(block16.GetFatOffsetInBytes());
			block16.ReadFAT(stream16);
			var progress16 = new LoadingProgress(bootSector16.GetClusterCount(), new Dictionary<uint, IClusterOwner>());
			var docs = Assert.Single(block16.ReadRootDirectoryEntries(stream16, bootSector16, progress16), e => e.IsDirectory());

			Assert.Contains(block16.ReadDirectoryEntries(stream16, bootSector16, docs, docs.FirstCluster, progress16), e => e.Name == "Long name.txt");

			var (image32, bootSector32) = Fat32Image(1, 8 * Sector);
			var stream32 = new MemoryPartitionStream(image32);
			var block32 = bootSector32.BiosParameterBlock;
			stream32.Seek(block32.GetFatOffsetInBytes());
			block32.ReadFAT(stream32);

			Assert.Contains(block32.ReadRootDirectoryEntries(stream32, bootSector32, new LoadingProgress(64, new Dictionary<uint, IClusterOwner>())), e => e.Name == "readme.txt");
		}

		[Fact]
		public void DiskScanKeepsTheFatCopyReadBeforeACopyThatIsCutOff()
		{
			// Two FATs in 3 sectors plus 100 bytes: the copy at sector 2 fits, the one at sector 3
			// is cut after 100 bytes, and no root is written.
			var (image, bootSector) = Fat32Image(2, 3 * Sector + 100);
			var stream = new MemoryPartitionStream(image);
			var block = bootSector.BiosParameterBlock.DuplicateForDiskScan();
			stream.Seek(block.GetFatOffsetInBytes());

			block.ReadFAT(stream);

			Assert.True(block.IsFatValid());
		}

		[Fact]
		public void TimestampsTakeTheirHundredthsAndTimeZone()
		{
			var record = new byte[32];
			PutText(record, 0, "A       TXT"); record[11] = 0x20; record[13] = 150;
			// 29 two-second units make 58 s, and the date is 1980 + 44, March 15. Byte 13 holds
			// 150 hundredths, which adds 1.5 s for 59.5 s.
			Put16(record, 14, 10 << 11 | 20 << 5 | 29); Put16(record, 16, 44 << 9 | 3 << 5 | 15);
			Put16(record, 22, 10 << 11 | 20 << 5 | 29); Put16(record, 24, 44 << 9 | 3 << 5 | 15);
			var entry = new DirectoryEntry(record);

			Assert.Equal(new DateTime(2024, 3, 15, 10, 20, 59, 500), entry.GetCreateDateTime());
			Assert.True(entry.HasValidDates());

			var exRecord = new byte[32];
			exRecord[0] = 0x85;
			uint stamp = 44U << 25 | 3U << 21 | 15U << 16 | 10U << 11 | 20U << 5 | 29U;
			Put32(exRecord, 8, stamp); Put32(exRecord, 12, stamp); Put32(exRecord, 16, stamp);
			// Bytes 20 and 21 add one second to create and modify. Offset 0 without the valid bit
			// leaves create as stored, and 0x80 makes modify UTC. For access, the low seven bits
			// of 0xF0 are -16 quarter hours, giving UTC-4.
			exRecord[20] = 100; exRecord[21] = 100; exRecord[22] = 0; exRecord[23] = 0x80; exRecord[24] = 0xF0;
			var exEntry = new FileAndDirectoryEntry(exRecord);

			Assert.Equal(new DateTime(2024, 3, 15, 10, 20, 59), exEntry.GetCreateDateTime());
			Assert.Equal(new DateTimeOffset(2024, 3, 15, 10, 20, 59, TimeSpan.Zero).LocalDateTime, exEntry.GetLastModifiedDateTime());
			Assert.Equal(new DateTimeOffset(2024, 3, 15, 10, 20, 0, TimeSpan.FromHours(-4)).LocalDateTime, exEntry.GetLastAccessDateTime());
			Assert.True(exEntry.HasValidDates());
		}

		[Fact]
		public void ExFatFlagsTellACleanVolumeAndAFatChain()
		{
			Assert.True(TryGetAtSecondSector(ExFatBootSector(), out var exFat));
			Assert.True(exFat!.BiosParameterBlock.ClnShut());

			var streamExtension = new byte[32];
			// Type 0xC0 is a stream extension; flags 0x01 allow allocation and use the FAT chain,
			// while 0x03 also sets the no-FAT-chain bit.
			streamExtension[0] = 0xC0; streamExtension[1] = 0x01;
			Assert.True(new EntrySet(new FileAndDirectoryEntry(new byte[32]), [], new StreamExtensionEntry(streamExtension)).UseFATChain);
			streamExtension[1] = 0x03;
			Assert.False(new EntrySet(new FileAndDirectoryEntry(new byte[32]), [], new StreamExtensionEntry(streamExtension)).UseFATChain);
		}

		private static DirectoryEntry Entry(bool isUsed) => new(new byte[32], [], isUsed);

		[Fact]
		public void ClusterOwnershipStopsLoopsAndFavoursUsedEntries()
		{
			var progress = new LoadingProgress(10, new Dictionary<uint, IClusterOwner>());
			var used = Entry(true);
			var deleted = Entry(false);

			// A cluster owned by a used entry counts as processed for used and deleted entries
			// alike.
			progress.AddProcessedCluster(2, used);
			Assert.True(progress.IsClusterProcessed(used, 2));
			Assert.True(progress.IsClusterProcessed(deleted, 2));

			progress.AddProcessedCluster(3, deleted);
			var laterUsed = Entry(true);
			// A cluster claimed by a deleted entry is still free to a used one, and claiming it
			// marks the deleted owner invalid.
			Assert.False(progress.IsClusterProcessed(laterUsed, 3));
			progress.AddProcessedCluster(3, laterUsed);
			Assert.False(deleted.IsValid);

			Assert.True(progress.CalculatePermillage());
			// Two distinct clusters out of ten give 200 per mille; the second call, with nothing
			// new, returns false.
			Assert.Equal(200, progress.Permillage);
			Assert.False(progress.CalculatePermillage());
		}
	}
}
