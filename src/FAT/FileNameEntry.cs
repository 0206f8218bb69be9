/*
 * Parses a 32-byte file name entry: its in-use bit, its flags, and 15 UTF-16 characters taken from
 * bytes 2 to 31.
 */
namespace WinFileSearch.FAT
{
	internal class FileNameEntry
	{
		public byte EntryType { get; private set; }
		public byte GeneralSecondaryFlags { get; private set; }
		public string FileName { get; private set; }
		public bool IsUsed => (EntryType & 0b10000000) != 0;
		public FileNameEntry(System.ReadOnlySpan<byte> buffer)
		{
			EntryType = buffer[0];
			GeneralSecondaryFlags = buffer[1];
			FileName = System.Text.Encoding.Unicode.GetString(buffer.Slice(2, 30));
		}
	}
}
