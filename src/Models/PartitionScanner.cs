/*
 * Loads the deleted directories and files of a single known partition on a background scan.
 */
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using WinFileSearch.Interfaces;
using WinFileSearch.Properties;
using WinFileSearch.Requests;

namespace WinFileSearch.Models
{
	internal class PartitionScanner : DeviceScanner
	{
		public IPartition Partition { get; init; }

		public PartitionScanner(LoadPartitionContentsRequest request)
			: base(request)
		{
			Partition = request.Partition;
		}

		protected override object LoadDeviceContents(DoWorkEventArgs e)
		{
			App.Current.AddLogEntry(new LogEntry(Resources.LoadingDeletedDirectoriesAndFiles, LogLevel.Information)
			{
				Tag = Request.LocationName
			});

			using (var deviceStream = Request.GetDeviceStream())
			{
				// The stream is first positioned at the partition start; then the partition reads
				// its files through its own partition stream, which is disposed along with the
				// device stream.
				deviceStream.Seek(Partition.PartitionOffset);
				Partition.LoadFiles(this, e, Partition.GetPartitionStream(deviceStream));
				return Request;
			}
		}
	}
}
