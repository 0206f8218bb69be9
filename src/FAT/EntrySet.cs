/*
 * Combines a file entry, its stream extension and its file name entries into one record served
 * through IDirectoryEntry and IClusterOwner. The constructor builds the name once. Attributes,
 * dates and the used state are read from the file entry on each call. Cluster and size come from
 * the stream extension, or are 0 when it is null.
 */
using System.Linq;

namespace WinFileSearch.FAT
{
	internal class EntrySet : IDirectoryEntry, IClusterOwner
	{
		public FileAndDirectoryEntry FileAndDirectoryEntry { get; private set; }
		public StreamExtensionEntry StreamExtension { get; set; }
		public string? Name { get; set; }
		byte IDirectoryEntry.Attribute => System.Convert.ToByte(FileAndDirectoryEntry.FileAttribute & 0b11111111);
		uint IDirectoryEntry.FirstCluster => StreamExtension?.FirstCluster ?? 0;
		ulong IDirectoryEntry.FileSize => StreamExtension?.DataLength ?? 0;
		public string? LongName { get; set; }
		string IDirectoryEntry.ShortName => Name;
		bool IClusterOwner.IsUsed => FileAndDirectoryEntry.IsUsed;
		public bool IsValid { get; set; }
		/// <summary>
		/// Bit 1 of the flags (NoFatChain) means the data is stored contiguously, so the FAT chain
		/// is used only when that bit is clear. A null stream extension compares as not equal, so
		/// the result is false.
		/// </summary>
		public bool UseFATChain => (StreamExtension?.GeneralSecondaryFlags & 0b00000010) == 0;
		public EntrySet(FileAndDirectoryEntry fileAndDirectoryEntry, System.Collections.Generic.IReadOnlyList<FileNameEntry> fileNameEntries, StreamExtensionEntry streamExtension)
		{
			FileAndDirectoryEntry = fileAndDirectoryEntry;
			StreamExtension = streamExtension;

			// When the file entry is not in use, every name entry is joined whatever its own
			// in-use bit; otherwise entries with that bit clear are skipped. Null padding and
			// spaces at both ends are then trimmed.
			if (!FileAndDirectoryEntry.IsUsed)
			{
				Name = LongName = string.Concat(fileNameEntries.Select(n => n.FileName)).Trim('\0', ' ');
			}
			else
			{
				Name = LongName = string.Concat(fileNameEntries.Where(e => e.IsUsed).Select(n => n.FileName)).Trim('\0', ' ');
			}

			IsValid = true;
		}
		System.DateTime IDirectoryEntry.GetCreateDateTime() => FileAndDirectoryEntry.GetCreateDateTime();
		System.DateTime IDirectoryEntry.GetLastModifiedDateTime() => FileAndDirectoryEntry.GetLastModifiedDateTime();
		public System.DateTime GetLastAccessDateTime() => FileAndDirectoryEntry.GetLastAccessDateTime();
		bool IDirectoryEntry.HasValidDates() => FileAndDirectoryEntry.HasValidDates();
		/// <summary>
		/// Mask 0x18 requires the 0x10 bit set and the 0x08 bit clear, so an attribute with both
		/// bits set counts as a file.
		/// </summary>
		bool IDirectoryEntry.IsDirectory() => (FileAndDirectoryEntry.FileAttribute & 0b00011000) == 0b00010000;
		bool IDirectoryEntry.IsVolumeLabel() => false;
		bool IDirectoryEntry.IsFile() => !((FileAndDirectoryEntry.FileAttribute & 0b00011000) == 0b00010000);
	}
}
