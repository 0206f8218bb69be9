/*
 * Runs a scan of a device for a LoadDeviceContentsRequest on a background worker. A derived class
 * implements LoadDeviceContents on the worker thread and reports progress with a request object as
 * user state. ProgressChanged then calls OnProgress on the starting thread, which counts found
 * folders and files, hands them to the callbacks and updates the application's progress bar and
 * text. On completion the stopwatch stops, progress is cleared, and exactly one of OnCancelled or
 * OnCompleted is called. Starting through Run rather than RunWorkerAsync lets the request refuse
 * the start and restarts the elapsed time.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using WinFileSearch.Properties;
using WinFileSearch.Requests;

namespace WinFileSearch.Models
{
	/// <summary>
	/// Reads a device in the background for a request, and hands the deleted folders and files it
	/// reports to the callbacks on the thread that started it.
	/// </summary>
	internal abstract class DeviceScanner : BackgroundWorkerBase
	{
		/// <summary>
		/// Called with the exception when the scan failed, and with null when it was cancelled.
		/// </summary>
		public delegate void CancelledEventHandler(DeviceScanner deviceScanner, LoadDeviceContentsRequest request, Exception? ex);

		public delegate void CompletedEventHandler(DeviceScanner deviceScanner, LoadDeviceContentsRequest request);

		public delegate void AddDeletedDirectoryEventHandler(DeviceScanner deviceScanner, AddDeletedDirectoryRequest addDeletedDirectoryRequest);

		public delegate void AddDeletedFileEventHandler(DeviceScanner deviceScanner, AddDeletedFileRequest addDeletedFileRequest);

		/// <summary>
		/// These are plain delegate fields: assigning one replaces any earlier handler. All four
		/// are invoked on the thread that started the worker.
		/// </summary>
		public CancelledEventHandler? OnCancelled;

		public CompletedEventHandler? OnCompleted;

		public AddDeletedDirectoryEventHandler? OnAddDeletedDirectory;

		public AddDeletedFileEventHandler? OnAddDeletedFile;

		/// <summary>
		/// Format strings for the progress text, with arguments in this order: percentage, bytes
		/// read, device size, elapsed time, location name, device path, files found, folders found.
		/// </summary>
		protected virtual string PercentageReadWithDirectoryFound => Resources.PercentageReadWithDirectoryFound;
		protected virtual string PercentageReadWithFileFound => Resources.PercentageReadWithFileFound;
		protected virtual string PercentageRead => Resources.PercentageRead;

		public LoadDeviceContentsRequest Request { get; }

		/// <summary>
		/// Restarted by Run and stopped on completion; its elapsed time is shown in the progress
		/// text.
		/// </summary>
		private readonly Stopwatch _Stopwatch = new();
		/// <summary>
		/// These counters are never reset, so a scanner that runs twice keeps counting.
		/// </summary>
		private int _DirectoriesFound;
		private int _FilesFound;

		protected DeviceScanner(LoadDeviceContentsRequest request)
		{
			Request = request;
			WorkerReportsProgress = true;
			WorkerSupportsCancellation = true;
			// LoadDeviceContents runs on a pool thread; whatever it returns becomes the worker's
			// Result.
			DoWork += (sender, e) => e.Result = LoadDeviceContents(e);
			ProgressChanged += (sender, e) => OnProgress(e.ProgressPercentage, e.UserState);
			RunWorkerCompleted += OnRunWorkerCompleted;
		}

		protected abstract object LoadDeviceContents(DoWorkEventArgs e);

		/// <summary>
		/// Starts the scan unless the request refuses to start.
		/// </summary>
		public void Run()
		{
			// When the request refuses, the worker never starts and no completion callback fires.
			if (!Request.OnStartLoadingData())
			{
				return;
			}
			_Stopwatch.Restart();
			RunWorkerAsync();
		}

		public override void RunWorkerAsync()
		{
			// The request is passed as the worker argument, so it is available as
			// DoWorkEventArgs.Argument.
			base.RunWorkerAsync(Request);
		}

		public void Stop(int milliseconds)
		{
			// The result is discarded, so the worker may still be running after the timeout.
			_ = BackgroundWorkerEx.CancelAndWait(this, milliseconds);
		}

		/// <summary>
		/// Returns true while the scanner is still running after the wait.
		/// </summary>
		public bool WaitUntilStopped(int milliseconds)
		{
			// The result is inverted: WaitUntilCancelled returns true once the worker has stopped.
			return !BackgroundWorkerEx.WaitUntilCancelled(this, milliseconds);
		}

		/// <summary>
		/// Hands found folders and files to the callbacks, and shows the progress and its text.
		/// </summary>
		protected virtual void OnProgress(int progressPercentage, object? userState)
		{
			string format = PercentageRead;
			// ReportProgress carries only a whole percentage; an UpdateProgressRequest can replace
			// it with a fractional one.
			double percentage = progressPercentage;
			if (userState is AddDeletedDirectoryRequest addDeletedDirectoryRequest)
			{
				_DirectoriesFound++;
				format = PercentageReadWithDirectoryFound;
				OnAddDeletedDirectory?.Invoke(this, addDeletedDirectoryRequest);
			}
			else if (userState is AddDeletedFileRequest addDeletedFileRequest)
			{
				_FilesFound++;
				format = PercentageReadWithFileFound;
				OnAddDeletedFile?.Invoke(this, addDeletedFileRequest);
			}
			else if (userState is UpdateProgressRequest updateProgressRequest)
			{
				percentage = updateProgressRequest.Percentage;
			}

			ulong size = Request.TreeNodeInfo.Device.Size ?? 0;
			// Bytes read are estimated from the percentage, capped at 100. For example, a size of
			// 1,000,000,000 at 25.5 gives 255,000,000.
			string text = string.Format(format, percentage.ToString("f1"), Utilities.SizeToString((ulong)(size * Math.Min(percentage, 100) / 100)),
				Utilities.SizeToString(size), _Stopwatch.Elapsed.ToString(@"hh\:mm\:ss"), Request.LocationName, Request.TreeNodeInfo.Device.Path,
				_FilesFound, _DirectoriesFound);
			App.Current.SetProgress(true, percentage);
			App.Current.SetProgressText(text, text);
		}

		private void OnRunWorkerCompleted(object? sender, RunWorkerCompletedEventArgs e)
		{
			_Stopwatch.Stop();
			App.Current.SetProgress(false, 0);
			// The error is checked first, so a failed scan does not call the request's
			// OnCancelledLoadingData.
			if (e.Error != null)
			{
				OnCancelled?.Invoke(this, Request, e.Error);
			}
			else if (e.Cancelled)
			{
				// Only a real cancellation tells the request that loading stopped.
				Request.OnCancelledLoadingData();
				OnCancelled?.Invoke(this, Request, null);
			}
			else
			{
				OnCompleted?.Invoke(this, Request);
			}
		}
	}
}
