namespace WinFileSearch.Tests
{
	/// <summary>
	/// Writes little-endian values into the disk bytes that a test builds.
	/// </summary>
	internal static class Bytes
	{
		public static void Put16(byte[] b, int offset, int value) => BitConverter.GetBytes((ushort)value).CopyTo(b, offset);

		public static void Put32(byte[] b, int offset, uint value) => BitConverter.GetBytes(value).CopyTo(b, offset);

		public static void Put64(byte[] b, int offset, ulong value) => BitConverter.GetBytes(value).CopyTo(b, offset);
	}
}
