/*
 * Checks two behaviours of SearchRequest: how RoundedEndDate widens an end date that equals the
 * start, and how IsMatch applies FilterString to full paths. The date cases build requests through
 * the Request helper, while the filter theory uses a request with no dates and sets only the
 * filter.
 */
using WinFileSearch.Requests;
using Xunit;

namespace WinFileSearch.Tests
{
	public class SearchRequestTests
	{
		/// <summary>
		/// Root, date option and last argument stay fixed, so only the two dates vary between date
		/// cases.
		/// </summary>
		private static SearchRequest Request(DateTime start, DateTime end) => new("C:\\", start, end, DateFilterOption.ByModifiedDate, null);

		[Fact]
		public void EqualStartAndEndWidenToTheDayHourOrMinute()
		{
			// An end equal to a midnight start widens to 23:59:59 that day. A whole hour
			// (10:00:00) widens to 10:59:59, and a whole minute (10:30:00) to 10:30:59.
			Assert.Equal(new DateTime(2024, 1, 5, 23, 59, 59), Request(new DateTime(2024, 1, 5), new DateTime(2024, 1, 5)).RoundedEndDate);
			Assert.Equal(new DateTime(2024, 1, 5, 10, 59, 59), Request(new DateTime(2024, 1, 5, 10, 0, 0), new DateTime(2024, 1, 5, 10, 0, 0)).RoundedEndDate);
			Assert.Equal(new DateTime(2024, 1, 5, 10, 30, 59), Request(new DateTime(2024, 1, 5, 10, 30, 0), new DateTime(2024, 1, 5, 10, 30, 0)).RoundedEndDate);
		}

		[Fact]
		public void DifferentOrExactDatesStay()
		{
			// A later end date is kept as given, and equal times with nonzero seconds (10:30:15)
			// count as exact, so nothing widens.
			Assert.Equal(new DateTime(2024, 1, 6), Request(new DateTime(2024, 1, 5), new DateTime(2024, 1, 6)).RoundedEndDate);
			Assert.Equal(new DateTime(2024, 1, 5, 10, 30, 15), Request(new DateTime(2024, 1, 5, 10, 30, 15), new DateTime(2024, 1, 5, 10, 30, 15)).RoundedEndDate);
		}

		[Theory]
		[InlineData(@"**\report.txt", @"C:\docs\2024\report.txt", true)]
		[InlineData(@"**\report.txt", @"C:\docs\report.doc", false)]
		[InlineData(@"**\docs\*", @"C:\work\docs\a.txt", true)]
		[InlineData(@"**\docs\*", @"C:\work\other\a.txt", false)]
		[InlineData(@"**\*port*", @"C:\a\report.txt", true)]
		[InlineData(@"**\*port*", @"C:\a\notes.txt", false)]
		[InlineData(@"**\*oc*\", @"C:\docs\notes.txt", true)]
		[InlineData(@"**\*oc*\", @"C:\work\notes.txt", false)]
		[InlineData(@"!**\*port*", @"C:\a\report.txt", false)]
		[InlineData(@"!**\*port*", @"C:\a\notes.txt", true)]
		[InlineData(@"!**\*docs*", @"C:\docs\a.txt", true)]
		[InlineData(@"!**\*docs*\", @"C:\docsarchive\sub\a.txt", false)]
		[InlineData(@"", @"C:\a\b.txt", true)]
		public void FilterMatchesThePathForms(string filter, string path, bool expected)
		{
			// With a trailing backslash, the last segment is expected to match a folder anywhere
			// in the path. Without it, the segment is tested against the file name only, so
			// !**\*docs* keeps C:\docs\a.txt. A leading ! inverts the result, and an empty filter
			// matches every path.
			var request = new SearchRequest("C:\\", null, null, DateFilterOption.ByModifiedDate, null) { FilterString = filter };

			Assert.Equal(expected, request.IsMatch(path));
		}
	}
}
