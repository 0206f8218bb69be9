/*
 * Common base for partition types, tying each partition to the DiskInfo of its disk. It answers
 * IDevice queries from that disk and leaves file-system work to subclasses. The scan result lives
 * in RootDirectory, which HasContents reads and ClearScanResults resets.
 */
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.IO;
using WinFileSearch.Interfaces;
using WinFileSearch.Requests;

namespace WinFileSearch.Models
{
	internal abstract class PartitionInfoBase : IPartition, IDevice
	{
		public DiskInfo DiskInfo { get; private set; }

		/// <summary>
		/// The explicit IDevice members report the disk's sector size and device path, not values
		/// of their own.
		/// </summary>
		uint? IDevice.BytesPerSector => this.DiskInfo.BytesPerSector;
		string IDevice.Path => this.DiskInfo.DeviceID;

		public IDirectory? RootDirectory { get; set; }
		public abstract System.Collections.Generic.IReadOnlyList<LogicalDriveInfo> LogicalDrives { get; }
		public abstract bool IsValid { get; }
		public abstract ulong PartitionOffset { get; }
		public abstract ulong StartingOffset { get; }
		public abstract ulong? Size { get; }

		/// <summary>
		/// By default a partition stream is a window on the device stream, starting at
		/// PartitionOffset and spanning Size bytes.
		/// </summary>
		public virtual IPartitionStream GetPartitionStream(DeviceStream deviceStream)
		{
			return new DeviceStreamSegment(deviceStream, this.PartitionOffset, this.Size);
		}

		public PartitionInfoBase(DiskInfo diskInfo)
		{
			this.DiskInfo = diskInfo;
		}

		public abstract void CopyFile(IDeletedFile deletedFile, IPartitionStream srcStream, Stream targetStream);

		/// <summary>
		/// False when no scan result is held.
		/// </summary>
		public bool HasContents()
		{
			return RootDirectory?.HasContents() ?? false;
		}

		public abstract uint GetClusterSize();

		public abstract string GetDescription();

		public abstract string GetDisplayName();

		public abstract System.Collections.Generic.Dictionary<string, string?> GetProperties(System.Collections.Generic.IReadOnlySet<string>? excludedProperties);

		public abstract void LoadFiles(PartitionScanner scanner, DoWorkEventArgs e, IPartitionStream partitionStream);

		public virtual void ClearScanResults()
		{
			this.RootDirectory = null;
		}

		public abstract IPartition? Scan4DeletedFilesUntilNextPartition(DiskScanner scanner, DoWorkEventArgs e, DeviceStream deviceStream, StreamWriter? traceFileWriter);

		public abstract void UpdateWith(IPartition partition);
	}
}
