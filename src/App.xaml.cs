/*
 * The App class is the WPF application object and the one route by which other code reaches the
 * main window. Its constructor loads user settings and fills missing log-level and disk-info
 * options with defaults, and OnStartup reads a startup request from the first command-line
 * argument. Its IApplication methods run their work on the UI dispatcher: those returning nothing
 * queue it with BeginInvoke, while those returning a value block with Invoke until the main window
 * answers. A device preview without administrator rights relaunches the program elevated and shuts
 * this instance down.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows;
using System.Windows.Threading;
using WinFileSearch.ViewModels;
using Microsoft.Extensions.Logging;
using WinFileSearch.Interfaces;
using WinFileSearch.Properties;
using WinFileSearch.Requests;

namespace WinFileSearch;

/// <summary>
/// Provides application-specific behavior.
/// </summary>
public partial class App : Application, IApplication
{
	internal delegate void LoadDataCompletedEventHandler();

	internal delegate void LoadingDataEventHandler();

	/// <summary>
	/// Hides Application.Current with the IApplication view; the static and instance constructors
	/// each assign it only while it is still null, so the first value set is kept.
	/// </summary>
	internal static new IApplication? Current { get; set; }

	static App()
	{
		if (Current == null)
		{
			Current = Application.Current as App;
		}
	}

	/// <summary>
	/// Initializes the singleton application object.
	/// </summary>
	public App()
	{
		this.SettingsManager = new SettingsManager<UserSettings>("FileSearchSettings.json");

		// LoadSettings may return null, for example when no settings file exists yet, and then
		// defaults are used.
		this.UserSettings = SettingsManager.LoadSettings() ?? new UserSettings();

		UserSettings settings = this.UserSettings;

		// Filled here so the log filter in AddLogEntry always has a level to compare against.
		if (settings.LogLevel == null)
		{
			settings.LogLevel = LogLevel.Information;
		}

		if (settings.IncludePhysicalDiskInfo == null)
		{
			settings.IncludePhysicalDiskInfo = false;
		}

		HelpProvider.Init();

		if (Current == null)
		{
			Current = this;
		}
	}

	internal SettingsManager<UserSettings> SettingsManager { get; }

	internal UserSettings UserSettings { get; }

	public DispatcherOperation BeginDispatch(Delegate method, params object[] args)
	{
		return this.Dispatcher.BeginInvoke(method, args);
	}

	public void Dispatch(Action callback)
	{
		this.Dispatcher.Invoke(callback);
	}

	public TResult Dispatch<TResult>(Func<TResult> callback)
	{
		return this.Dispatcher.Invoke(callback);
	}

	protected override void OnStartup(StartupEventArgs e)
	{
		base.OnStartup(e);

		// Only the first argument is read; a request that fails to parse is logged instead of
		// stopping startup.
		if (e.Args.Length > 0)
		{
			try
			{
				((IApplication)this).StartupRequest = StartupRequest.FromString(e.Args[0]);
			}
			catch (Exception ex)
			{
				((IApplication)this).AddLogEntry(new LogEntry(ex.Message, LogLevel.Error));
			}
		}
	}

	#region IApplication Members

	IMainWindow IApplication.MainWindow => base.MainWindow as MainWindow;

	ResourceDictionary IApplication.Resources => base.Resources;

	SettingsManager<UserSettings> IApplication.SettingsManager => this.SettingsManager;

	UserSettings IApplication.UserSettings => this.UserSettings;

	StartupRequest IApplication.StartupRequest { get; set; }

	void IApplication.AddLogEntry(LogEntry logEntry)
	{
		// Entries below the configured level are dropped: with Information set, a Debug entry
		// returns here and an Error entry is shown.
		if (logEntry.Level < this.UserSettings.LogLevel)
		{
			return;
		}

		// BeginDispatch queues the call and returns at once, so worker threads can log without
		// waiting for the UI.
		this.BeginDispatch(() => ((IApplication)this).MainWindow.OnAddLogEntry(logEntry));
	}

	void IApplication.AddDeletedFile(AddDeletedFileRequest request)
	{
		this.BeginDispatch(() => ((IApplication)this).MainWindow.OnAddDeletedFile(request));
	}

	bool IApplication.CanPreviewDeviceContents(LoadDeviceContentsRequest request)
	{
		// A raw-disk read needs administrator rights: without them the program starts again
		// elevated, with the request as its startup argument, and this one closes.
		if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
		{
			// Win32 code reported when the user declines the elevation prompt.
			const int ERROR_CANCELLED = 1223;
			try
			{
				// With shell execution, the "runas" verb asks for elevation; the request is passed
				// as text so the new instance's OnStartup can rebuild it.
				Process.Start(new ProcessStartInfo(Environment.ProcessPath!, request.GetStartupRequest()) { UseShellExecute = true, Verb = "runas" });
				// Shutdown goes through the dispatcher because this method may be called from a
				// worker thread.
				this.Dispatch(this.Shutdown);
			}
			catch (Win32Exception ex) when (ex.NativeErrorCode == ERROR_CANCELLED)
			{
				((IApplication)this).ShowMessageBox(WinFileSearch.Properties.Resources.App_Request_Elevate_Access, WinFileSearch.Properties.Resources.MainWindow_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
			}
			catch (Exception)
			{
				((IApplication)this).ShowMessageBox(WinFileSearch.Properties.Resources.App_Request_Elevate_Access_Failed, WinFileSearch.Properties.Resources.MainWindow_Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
			// False in every non-administrator path, including a successful relaunch, so the
			// caller does not go on to read the device here.
			return false;
		}

		// Invoke blocks the calling thread until the main window returns its answer.
		return this.Dispatch(() => ((IApplication)this).MainWindow.CanPreviewDeviceContents(request));
	}

	bool IApplication.CanPreviewDirectory(LoadDirectoryFilesRequest request)
	{
		return this.Dispatch(() => ((IApplication)this).MainWindow.CanPreviewDirectory(request));
	}

	void IApplication.CopySelectedFiles(IReadOnlyList<IFile> files)
	{
		// Shows an informational message instead of copying anything.
		this.BeginDispatch(() => ((IApplication)this).ShowMessageBox(WinFileSearch.Properties.Resources.FolderTreeView_ProVersionOnly, WinFileSearch.Properties.Resources.FolderTreeView_ProVersionOnlyTitle, MessageBoxButton.OK, MessageBoxImage.Information));
	}

	void IApplication.OnAddedNewFolder(TreeNodeInfo parentInfo, TreeNodeDirectoryInfo newDirectoryInfo)
	{
		this.BeginDispatch(() => ((IApplication)this).MainWindow.OnAddedNewFolder(parentInfo, newDirectoryInfo));
	}

	void IApplication.OnUpdateFolderTree(UpdateFolderTreeRequest request)
	{
		this.BeginDispatch(() => ((IApplication)this).MainWindow.OnUpdateFolderTree(request));
	}

	bool IApplication.PreviewDeviceContents(LoadDeviceContentsRequest request)
	{
		return this.Dispatch(() => ((IApplication)this).MainWindow.OnPreviewDeviceContents(request));
	}

	bool IApplication.PreviewDirectory(LoadDirectoryFilesRequest request)
	{
		return this.Dispatch(() => ((IApplication)this).MainWindow.OnPreviewDirectory(request));
	}

	void IApplication.SetProgress(bool visible, double percentage)
	{
		this.BeginDispatch(() => ((IApplication)this).MainWindow.SetProgress(visible, percentage));
	}

	void IApplication.SetProgressText(string text, string toolTip)
	{
		this.BeginDispatch(() => ((IApplication)this).MainWindow.OnSetProgressText(text, toolTip));
	}

	void IApplication.SetStatusText(string statusText)
	{
		this.BeginDispatch(() => ((IApplication)this).MainWindow.SetStatusText(statusText));
	}

	void IApplication.ShowAddNetLocationDlg()
	{
		this.BeginDispatch(() =>
						 {
							 // The dialog is built inside the queued call so it is created on the
							 // UI thread, owned by the main window and shown modally.
							 AddNetLocationDlg dlg = new()
							 {
								 Owner = this.MainWindow
							 };
							 dlg.ShowDialog();
						 });
	}

	void IApplication.ShowHelpDlg(string helpTopic, string sourceControlName, object? parameter)
	{
		this.BeginDispatch(() =>
						 {
							 HelpDlg helpDlg = new(helpTopic)
							 {
								 Owner = this.MainWindow
							 };
							 helpDlg.ShowDialog();
						 });
	}

	MessageBoxResult IApplication.ShowMessageBox(string message, string caption, MessageBoxButton button, MessageBoxImage image)
	{
		// Owned by the main window and run through Invoke, so worker threads can call it and still
		// get the button the user pressed.
		return this.Dispatch(() => MessageBox.Show(this.MainWindow!, message, caption, button, image));
	}

	bool IApplication.StopDeviceScan()
	{
		// Blocks until the main window reports whether a scan was stopped.
		return this.Dispatch(() => ((IApplication)this).MainWindow.StopDeviceScan());
	}

	#endregion
}
