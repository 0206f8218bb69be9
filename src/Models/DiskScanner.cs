/*
 * Searches a whole device for boot sectors of deleted NTFS or FAT partitions, then scans each
 * partition it finds for deleted files. LoadDeviceContents opens one device stream. It first hands
 * the stream to Scan4DeletedPartitions, which reads 1024-sector blocks through TryGetPartition
 * until a partition turns up. It then hands the stream to the Scan4DeletedFiles overloads, which
 * let each partition scan onward and name the next one. Found partitions are registered in the
 * request's DiskInfo and sent through ReportProgress, and OnProgress turns them into log entries
 * and the delegate callbacks. Cancellation is checked between blocks and between partitions.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WinFileSearch.Interfaces;
using WinFileSearch.NTFS;
using WinFileSearch.Properties;
using WinFileSearch.Requests;

namespace WinFileSearch.Models
{
	internal class DiskScanner : DeviceScanner
	{
		public delegate void AddDeletedPartitionEventHandler(DeviceScanner diskScanner, AddDeletedPartitionRequest addDeletedPartitionRequest);

		public delegate void UpdatePartitionEventHandler(DeviceScanner diskScanner, UpdatePartitionRequest updatePartitionRequest);

		public delegate void AddDeletedPartitionCompletedEventHandler(DeviceScanner diskScanner, SetPartitionLoadingCompletedRequest addDeletedPartitionRequest);

		/// <summary>
		/// Raised from OnProgress for each AddDeletedPartitionRequest that carries a partition,
		/// after its log entry is written.
		/// </summary>
		public AddDeletedPartitionEventHandler? OnAddDeletedPartition;

		/// <summary>
		/// Raised from OnProgress for each UpdatePartitionRequest, before the base class handles
		/// the state.
		/// </summary>
		public UpdatePartitionEventHandler? OnUpdatePartition;

		/// <summary>
		/// Raised from OnProgress for each SetPartitionLoadingCompletedRequest; nothing in this
		/// class reports one itself.
		/// </summary>
		public AddDeletedPartitionCompletedEventHandler? OnAddDeletedPartitionCompleted;

		protected override string PercentageReadWithDirectoryFound => Resources.PercentageScanWithDirectoryFound;
		protected override string PercentageReadWithFileFound => Resources.PercentageScanWithFileFound;
		protected override string PercentageRead => Resources.PercentageScan;

		/// <summary>
		/// Hides the base Request with its typed form; the null-forgiving cast relies on the
		/// constructor handing the base a ScanDevice4DeletedFilesRequest.
		/// </summary>
		public new ScanDevice4DeletedFilesRequest Request => (base.Request as ScanDevice4DeletedFilesRequest)!;

		public DiskScanner(ScanDevice4DeletedFilesRequest scan4DeletedFilesRequest)
			: base(scan4DeletedFilesRequest)
		{ }

		/// <summary>
		/// Tries candidates in ascending partition offset, so the nearest partition wins, and
		/// candidates without an offset sort last and are skipped. If creating a partition throws,
		/// the error is logged at Debug level and the next candidate is tried; null means none
		/// succeeded.
		/// </summary>
		public IPartition? GetNextPartitionFromBootSectorsFound(DeviceStream deviceStream, IReadOnlyCollection<object> bootSectorsFound)
		{
			foreach (var sector in bootSectorsFound.OrderBy(s => GetPartitionOffset(s)))
			{
				try
				{
					if (sector is PartitionBootSector ntfsSector)
					{
						if (ntfsSector.PartitionOffset != null)
						{
							return ntfsSector.CreateDeletedPartition(ntfsSector.GetPartitionStream(deviceStream), Request.DiskInfo);
						}
					}
					else if (sector is FAT.BootSector fatSector)
					{
						if (fatSector.PartitionOffset != null)
						{
							return fatSector.CreateDeletedPartition(fatSector.GetPartitionStream(deviceStream), Request.DiskInfo);
						}
					}
				}
				catch (System.Exception exc)
				{
					App.Current.AddLogEntry(new LogEntry(exc.Message, LogLevel.Debug) { Tag = Request.Location });
				}
			}

			return null;
		}
		/// <summary>
		/// Runs the partition-by-partition scan, writing a trace when the user settings name a
		/// trace file. FileMode.Create overwrites an earlier trace, and the writer is disposed once
		/// the scan ends.
		/// </summary>
		public void Scan4DeletedFiles(DoWorkEventArgs e, DeviceStream deviceStream, IPartition partition)
		{
			var userSettings = App.Current.UserSettings;
			if (!string.IsNullOrEmpty(userSettings.TraceFilePath))
			{
				using (var traceFileStream = new FileStream(userSettings.TraceFilePath!, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
				using (var traceFileWriter = new StreamWriter(traceFileStream))
				{
					Scan4DeletedFiles(partition, e, deviceStream, traceFileWriter);
				}
			}
			else
			{
				Scan4DeletedFiles(partition, e, deviceStream, null);
			}
		}

		public IPartition? Scan4DeletedPartitions(DoWorkEventArgs e, DeviceStream deviceStream)
		{
			// With 512-byte sectors, each read covers 512 KiB.
			const int sectorCountInBuffer = 1024;
			var sectorsBuffer = new byte[(ulong)deviceStream.BytesPerSector * sectorCountInBuffer];
			// Progress in tenths of a percent (0 to 1000); ReportProgress receives it divided by
			// 10.
			int percentageOperationCompleted = 0;
			// Ends when TryGetPartition reports the end of the device or a read error it could not
			// skip; true with a null partition just means the block held no usable boot sector.
			while (TryGetPartition(deviceStream, sectorCountInBuffer, sectorsBuffer, out IPartition? partition))
			{
				if (CancellationPending)
				{
					e.Cancel = true;
					break;
				}

				if (partition != null)
				{
					// Both branches return the partition given back through existingPartition, so
					// the file scan starts from that instance.
					if (Request.DiskInfo.TryAddDeletedPartition(partition, out IPartition? existingPartition))
					{
						// New partition
						ReportProgress(percentageOperationCompleted / 10, new AddDeletedPartitionRequest(Request, partition));
					}
					else
					{
						// Updated partition
						ReportProgress(percentageOperationCompleted / 10, new UpdatePartitionRequest(Request, existingPartition));

					}
					return existingPartition;
				}

				// For example, position 536,870,912 of 2,147,483,648 bytes gives 250, reported as
				// 25 percent; a progress request is sent only when this value changes.
				int newPercentageOperationCompleted = System.Convert.ToInt32((deviceStream.Position * 1000) / deviceStream.Length);
				if (newPercentageOperationCompleted != percentageOperationCompleted)
				{
					ReportProgress(newPercentageOperationCompleted / 10, new UpdateProgressRequest(newPercentageOperationCompleted));
					percentageOperationCompleted = newPercentageOperationCompleted;
				}
			}

			return null;
		}

		/// <summary>
		/// Each partition scans up to where the next one begins and returns it, or null when there
		/// is none, so this loop walks the device partition by partition.
		/// </summary>
		internal void Scan4DeletedFiles(IPartition? deletedPartition, DoWorkEventArgs e, DeviceStream deviceStream, StreamWriter? traceFileWriter)
		{
			var currentDeletedPartition = deletedPartition;
			while (currentDeletedPartition != null)
			{
				currentDeletedPartition = currentDeletedPartition.Scan4DeletedFilesUntilNextPartition(this, e, deviceStream, traceFileWriter);
				if (CancellationPending)
				{
					e.Cancel = true;
					return;
				}
			}
		}

		/// <summary>
		/// Reads one block of sectors from the current position and looks for a boot sector in it.
		/// Returns false only at the end of the device or when a failed read cannot be skipped.
		/// Otherwise returns true, with partition set only if a usable boot sector was found.
		/// </summary>
		internal bool TryGetPartition(DeviceStream deviceStream, int sectorCountInBuffer, byte[] sectorsBuffer,
			[MaybeNullWhen(false)] out IPartition partition)
		{
			// Read sectors buffer
			var startingPosition = deviceStream.CurrentPosition;
			try
			{
				// A short read counts as the end only when the position is within one block of the
				// device length.
				if (deviceStream.Read(sectorsBuffer, 0, sectorsBuffer.Length) != sectorsBuffer.Length
					&& deviceStream.Position >= deviceStream.Length - sectorsBuffer.Length)
				{
					partition = null;
					return false;
				}
			}
			catch (System.Exception)
			{
				// On a read error the whole block is skipped, and scanning goes on only if the
				// seek actually landed on the next block.
				var newPosition = startingPosition + (ulong)sectorsBuffer.Length;
				deviceStream.Seek(newPosition);
				partition = null;
				return deviceStream.CurrentPosition == newPosition;
			}

			uint bytesPerSector = deviceStream.BytesPerSector;
			ulong deviceSize = System.Convert.ToUInt64(deviceStream.Length);

			var bootSectorsFound = new ConcurrentBag<object>();
			// Every sector slot in the block is tested in parallel, so hits go into a
			// ConcurrentBag in no fixed order and are sorted later. NTFS is tried first; FAT is
			// tried only when NTFS fails.
			Parallel.For(0, sectorCountInBuffer, (i, loopState) =>
			{
				// For example, sector 3 with 512-byte sectors starts at byte 1,536 of the buffer.
				uint offset = (uint)i * bytesPerSector;

				if (PartitionBootSector.TryGet(sectorsBuffer, offset, bytesPerSector,
					startingPosition, deviceSize, out PartitionBootSector? ntfsBootSector))
				{
					bootSectorsFound.Add(ntfsBootSector);
					return;
				}

				if (FAT.BootSector.TryGet(sectorsBuffer, offset, bytesPerSector,
					startingPosition, deviceSize, out FAT.BootSector? fatBootSector))
				{
					bootSectorsFound.Add(fatBootSector);
				}
				return;
			});

			if (!bootSectorsFound.Any())
			{
				partition = null;
				return true;
			}

			partition = GetNextPartitionFromBootSectorsFound(deviceStream, bootSectorsFound);
			return true;
		}

		/// <summary>
		/// Returns the request whether or not a partition was found; the device stream serves both
		/// phases and is disposed afterwards.
		/// </summary>
		protected override object LoadDeviceContents(DoWorkEventArgs e)
		{
			App.Current.AddLogEntry(new LogEntry(Resources.Scanning4DeletedDirectoriesAndFiles, LogLevel.Information)
			{
				Tag = Request.LocationName
			});

			using (var deviceStream = Request.GetDeviceStream())
			{
				var deletedPartition = Scan4DeletedPartitions(e, deviceStream);

				if (deletedPartition == null)
				{
					return Request;
				}

				Scan4DeletedFiles(e, deviceStream, deletedPartition);

				return Request;
			}
		}

		protected override void OnProgress(int progressPercentage, object? userState)
		{
			if (userState is AddDeletedPartitionRequest addDeletedPartitionRequest)
			{
				if (addDeletedPartitionRequest.DeletedPartition == null)
				{
					// A request without a partition only logs the current percentage.
					App.Current.AddLogEntry(new LogEntry(progressPercentage.ToString() + PercentageRead, LogLevel.Information)
					{
						Tag = addDeletedPartitionRequest.LocationName
					});
				}
				else
				{
					// The sector number is the byte offset divided by the sector size, so offset
					// 1,048,576 with 512-byte sectors is sector 2,048.
					string message = $"A possible deleted partition was found at sector {addDeletedPartitionRequest.DeletedPartition.PartitionOffset / addDeletedPartitionRequest.DeletedPartition.DiskInfo.BytesPerSector!.Value:n0}" +
						$" (byte offset {addDeletedPartitionRequest.DeletedPartition.PartitionOffset:n0})";

					if (addDeletedPartitionRequest.DeletedPartition is NtfsPartitionInfoBase ntfsPartitionInfo
						&& ntfsPartitionInfo.MFT != null)
					{
						message += " A valid MFT was also found.";
					}

					App.Current.AddLogEntry(new LogEntry(message, LogLevel.Information)
					{
						Tag = addDeletedPartitionRequest.LocationName
					});
					OnAddDeletedPartition?.Invoke(this, addDeletedPartitionRequest);
				}

				// Returning here means the base class never receives AddDeletedPartitionRequest
				// states.
				App.Current.SetProgress(visible: true, progressPercentage);
				return;
			}

			if (userState is UpdatePartitionRequest updatePartitionRequest)
			{
				OnUpdatePartition?.Invoke(this, updatePartitionRequest);
			}
			else if (userState is SetPartitionLoadingCompletedRequest setPartitionLoadingCompletedRequest)
			{
				OnAddDeletedPartitionCompleted?.Invoke(this, setPartitionLoadingCompletedRequest);
			}

			base.OnProgress(progressPercentage, userState);
		}

		/// <summary>
		/// Sort key: a boot sector without an offset, or any other object, gets ulong.MaxValue and
		/// sorts last.
		/// </summary>
		private static ulong GetPartitionOffset(object sector)
		{
			if (sector is PartitionBootSector ntfsSector)
			{
				return ntfsSector.PartitionOffset ?? ulong.MaxValue;
			}
			else if (sector is FAT.BootSector fatSector)
			{
				return fatSector.PartitionOffset ?? ulong.MaxValue;
			}
			return ulong.MaxValue;
		}
	}
}
