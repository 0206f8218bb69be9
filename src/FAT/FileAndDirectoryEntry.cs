/*
 * Parses the 32-byte file directory entry and turns its packed timestamps into DateTime values.
 * Each getter takes the 2-second field and 10 ms increment, then hands the stamp and offset byte
 * to ToDateTime for splitting. The create and access getters fall back to the last-modified stamp
 * when their own stamp is zero. HasValidDates runs the same split through IsValidDateTime, which
 * builds the value only to see whether it throws.
 */
namespace WinFileSearch.FAT
{
	internal class FileAndDirectoryEntry
	{
		public byte EntryType { get; private set; }
		public byte SecondaryCount { get; private set; }
		public ushort SetCheckSum { get; private set; }
		public ushort FileAttribute { get; private set; }
		public ushort Reserved1 { get; private set; }
		public uint CreateTimestamp { get; private set; }
		public uint LastModifiedTimestamp { get; private set; }
		public uint LastAccessedTimestamp { get; private set; }
		public byte Create10msIncrement { get; private set; }
		public byte LastModified10msIncrement { get; private set; }
		public byte CreateTZOffset { get; private set; }
		public byte LastModifiedTZOffset { get; private set; }
		public byte LastAccessedTZOffset { get; private set; }
		public byte[] Reserved2 { get; private set; }
		/// <summary>
		/// The buffer needs at least 32 bytes, since Reserved2 ends at offset 32; multi-byte fields
		/// are read in the machine's byte order.
		/// </summary>
		public FileAndDirectoryEntry(System.ReadOnlySpan<byte> buffer)
		{
			EntryType = buffer[0];
			SecondaryCount = buffer[1];
			SetCheckSum = System.BitConverter.ToUInt16(buffer.Slice(2, 2));
			FileAttribute = System.BitConverter.ToUInt16(buffer.Slice(4, 2));
			Reserved1 = System.BitConverter.ToUInt16(buffer.Slice(6, 2));
			CreateTimestamp = System.BitConverter.ToUInt32(buffer.Slice(8, 4));
			LastModifiedTimestamp = System.BitConverter.ToUInt32(buffer.Slice(12, 4));
			LastAccessedTimestamp = System.BitConverter.ToUInt32(buffer.Slice(16, 4));
			Create10msIncrement = buffer[20];
			LastModified10msIncrement = buffer[21];
			CreateTZOffset = buffer[22];
			LastModifiedTZOffset = buffer[23];
			LastAccessedTZOffset = buffer[24];
			Reserved2 = buffer.Slice(25, 7).ToArray();
		}
		public System.DateTime GetCreateDateTime()
		{
			if (CreateTimestamp == 0)
				return GetLastModifiedDateTime();

			// Bits 0-4 count 2-second steps, so a field of 29 gives 58 s, while 30 or 31 give 60
			// or 62 s and are reset to 0.
			int seconds = System.Convert.ToInt32((CreateTimestamp & 0b11111) << 1);
			if (seconds > 59)
				seconds = 0;

			// The increment counts 10 ms steps, so 150 gives 1500 ms, which becomes one extra
			// second and 500 ms, and 100 gives one extra second.
			int milliseconds = System.Convert.ToInt32(Create10msIncrement) * 10;
			if (milliseconds >= 1000)
			{
				seconds += milliseconds / 1000;
				milliseconds %= 1000;
			}

			return ToDateTime(CreateTimestamp, seconds, milliseconds, CreateTZOffset);
		}
		public System.DateTime GetLastModifiedDateTime()
		{
			int seconds = System.Convert.ToInt32((LastModifiedTimestamp & 0b11111) << 1);
			if (seconds > 59)
				seconds = 0;

			int milliseconds = System.Convert.ToInt32(LastModified10msIncrement) * 10;
			if (milliseconds >= 1000)
			{
				seconds += milliseconds / 1000;
				milliseconds %= 1000;
			}

			return ToDateTime(LastModifiedTimestamp, seconds, milliseconds, LastModifiedTZOffset);
		}
		public System.DateTime GetLastAccessDateTime()
		{
			// The access stamp has no increment byte, so it is built with 0 s and 0 ms and its own
			// 2-second bits are ignored.
			if(LastAccessedTimestamp == 0)
				return GetLastModifiedDateTime();

			return ToDateTime(LastAccessedTimestamp, 0, 0, LastAccessedTZOffset);
		}
		/// <summary>
		/// Create and access stamps are checked only when nonzero, the modified stamp always, and
		/// the modified increment is not checked. A create stamp of 58 s with an increment of 100
		/// or more reaches 60 s, which DateTimeOffset rejects, so the result is false.
		/// </summary>
		public bool HasValidDates()
		{
			if (CreateTimestamp != 0)
			{
				int seconds = System.Convert.ToInt32((CreateTimestamp & 0b11111) << 1);
				if (seconds < 0 || seconds > 59)
					return false;

				int milliseconds = Create10msIncrement * 10;
				if (milliseconds >= 1000)
				{
					seconds += milliseconds / 1000;
					milliseconds %= 1000;
				}

				if (!IsValidDateTime(CreateTimestamp, seconds, milliseconds, CreateTZOffset))
					return false;
			}

			if (LastAccessedTimestamp > 0)
			{
				if (!IsValidDateTime(LastAccessedTimestamp, 0, 0, LastAccessedTZOffset))
					return false;
			}

			{
				int seconds = System.Convert.ToInt32((LastModifiedTimestamp & 0b11111) << 1);
				if (seconds < 0 || seconds > 59)
					return false;

				if (!IsValidDateTime(LastModifiedTimestamp, seconds, 0, LastModifiedTZOffset))
					return false;
			}

			return true;
		}
		/// <summary>
		/// Bit 7 of the entry type is the in-use flag tested here and in FileNameEntry.
		/// </summary>
		public bool IsUsed => (EntryType & 0b10000000) != 0;

		/// <summary>
		/// Bit 7 marks the offset valid, and bits 0-6 hold a signed count of 15 minutes, so 0x80
		/// gives UTC and 0xF0 gives -16 * 15 minutes = -4 h. An offset not marked valid is taken
		/// as 0.
		/// </summary>
		private static System.TimeSpan ToUtcOffset(byte offset)
		{
			int offsetMinutes = (offset & 0x80) == 0 ? 0 : ((sbyte)(offset << 1) >> 1) * 15;
			return new System.TimeSpan(0, offsetMinutes, 0);
		}
		private static bool IsValidDateTime(uint timeStamp, int seconds, int milliseconds, byte offset)
		{
			try
			{
				System.TimeSpan timeSpan = ToUtcOffset(offset);
				// Bits 25-31 hold years since 1980, 21-24 the month, 16-20 the day, 11-15 the hour
				// and 5-10 the minute. A month or day of 0, an hour above 23, a minute above 59 or
				// an offset beyond 14 hours makes the constructor throw, giving false.
				int year = System.Convert.ToInt32(((timeStamp & 0b1111111000000000_0000000000000000) >> 25) + 1980);
				int month = System.Convert.ToInt32((timeStamp & 0b0000000111100000_0000000000000000) >> 21);
				int day = System.Convert.ToInt32((timeStamp >> 16) & 0b0000000000011111);
				int hour = System.Convert.ToInt32((timeStamp & 0b0000000000000000_1111100000000000) >> 11);
				int minute = System.Convert.ToInt32((timeStamp & 0b0000000000000000_0000011111100000) >> 5);
				new System.DateTimeOffset(year, month, day, hour, minute, seconds, milliseconds, timeSpan);

				return true;
			}
			catch
			{
				return false;
			}
		}
		private static System.DateTime ToDateTime(uint timeStamp, int seconds, int milliseconds, byte offset)
		{
			try
			{
				System.TimeSpan timeSpan = ToUtcOffset(offset);
				int year = System.Convert.ToInt32(((timeStamp & 0b1111111000000000_0000000000000000) >> 25) + 1980);
				int month = System.Convert.ToInt32((timeStamp & 0b0000000111100000_0000000000000000) >> 21);
				int day = System.Convert.ToInt32((timeStamp >> 16) & 0b0000000000011111);
				int hour = System.Convert.ToInt32((timeStamp & 0b0000000000000000_1111100000000000) >> 11);
				// Unlike IsValidDateTime, an out-of-range hour (5 bits, up to 31) or minute (6
				// bits, up to 63) is reset to 0 here rather than failing.
				if (hour >= 24)
					hour = 0;
				int minute = System.Convert.ToInt32((timeStamp & 0b0000000000000000_0000011111100000) >> 5);
				if (minute >= 60)
					minute = 0;
				System.DateTimeOffset dateTimeOffset = new System.DateTimeOffset(year, month, day, hour, minute, seconds, milliseconds, timeSpan);
				// A stamp with no valid offset is shown as it was written.
				return (offset & 0x80) == 0 ? dateTimeOffset.DateTime : dateTimeOffset.LocalDateTime;
			}
			catch
			{
				// Any value DateTimeOffset rejects, such as month 0 or an offset byte of 0xC0
				// giving -64 * 15 minutes = -16 h, falls back to 1 January 1980.
				return new System.DateTime(1980, 1, 1);
			}
		}
	}
}
