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
		public void ArgumentThatIsNotBase64Throws()
		{
			Assert.Throws<FormatException>(() => StartupRequest.FromString("not base64!"));
		}
	}
}
