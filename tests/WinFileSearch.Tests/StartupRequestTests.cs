/*
 * Checks that a StartupRequest turned into text by ToString comes back unchanged through
 * FromString, that the partition offset is written only when set, and that malformed input raises
 * FormatException.
 */
using WinFileSearch.Requests;
using Xunit;

namespace WinFileSearch.Tests
{
	public class StartupRequestTests
	{
		[Fact]
		public void ArgumentComesBackWithActionAndLocation()
		{
			var argument = new StartupRequest("ScanDisk", @"\\.\PHYSICALDRIVE1").ToString();

			var request = StartupRequest.FromString(argument);

			Assert.Equal("ScanDisk", request.ActionName);
			Assert.Equal(@"\\.\PHYSICALDRIVE1", request.Location);
		}

		[Fact]
		public void PartitionArgumentKeepsItsOffsetAndDiskArgumentHasNone()
		{
			var partition = StartupRequest.FromString(new StartupRequest("ScanPartition", @"\\.\PHYSICALDRIVE1") { PartitionOffset = 1048576 }.ToString());
			var disk = new StartupRequest("ScanDisk", @"\\.\PHYSICALDRIVE1").ToString();

			Assert.Equal(1048576UL, partition.PartitionOffset);
			// The argument is Base64 over UTF-8 text, and decoding it shows the offset key is left
			// out when unset.
			Assert.DoesNotContain("PartitionOffset", System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(disk)));
		}

		[Fact]
		public void ArgumentThatIsNotBase64Throws()
		{
			// Input that is not valid Base64 is expected to throw rather than yield a default
			// request.
			Assert.Throws<FormatException>(() => StartupRequest.FromString("not base64!"));
		}
	}
}
