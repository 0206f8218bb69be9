/*
 * Main window that implements IMainWindow, the calls through which other code drives the UI during
 * folder loads and device scans. Every interface method runs its work on the UI thread: most use
 * Dispatcher.Invoke and wait for the result, while log entries, progress text and deleted files go
 * through BeginInvoke and return at once. Preview calls ask the search-result and folder-contents
 * panels to confirm or load, then switch tabs. FolderTree's loading events save the current tab
 * and show the log, restoring the saved tab on completion. Progress appears either in a separate
 * scan progress dialog or in the status bar, chosen by a user setting.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WinFileSearch.Interfaces;
using WinFileSearch.Models;
using WinFileSearch.Properties;
using WinFileSearch.Requests;
using WinFileSearch.ViewModels;

namespace WinFileSearch
{
  /// <summary>
  /// Interaction logic for MainWindow.xaml
  /// </summary>
  public partial class MainWindow : Window, IMainWindow
  {
    private const int FolderContentsTabIndex = 0;
    private const int SearchResultsTabIndex = 1;
    private const int LogTabIndex = 2;

    /// <summary>
    /// Tab to return to after a load; OnLoadingFolderData saves it and OnLoadDataCompleted restores
    /// it.
    /// </summary>
    private int ActiveTabIndex { get; set; }

    /// <summary>
    /// Non-null only while the scan progress dialog is in use; SetProgress creates it and drops it.
    /// </summary>
    private ScanProcgressDlg ScanProcgressDlg { get; set; }
    public MainWindow()
    {
      InitializeComponent();

      // These handlers switch to the log tab while the tree loads data and back afterwards.
      FolderTree.OnLoadingData += OnLoadingFolderData;
      FolderTree.OnLoadDataCompleted += OnLoadDataCompleted;
    }

    #region IMainWindow Interface

    bool IMainWindow.CanPreviewDeviceContents(LoadDeviceContentsRequest request)
    {
      return Dispatcher.Invoke(() =>
      {
        // The && short-circuits, so the folder contents panel is asked only after the search panel
        // agrees.
        return 
          SearchResultPanel.ConfirmInitialize(request.LocationName, null) && 
          FolderContentsPanel.ConfirmLoadFiles(request.LocationName);
      });
    }

    bool IMainWindow.CanPreviewDirectory(LoadDirectoryFilesRequest request)
    {
      return Dispatcher.Invoke(() =>
      {
        // A null request is allowed and passes an empty path and a null directory to both panels.
        string pathNormal = request?.Location ?? string.Empty;
        var directoryInfo = request?.Directory;
        return 
          SearchResultPanel.ConfirmInitialize(pathNormal, directoryInfo) &&
          FolderContentsPanel.ConfirmLoadFiles(pathNormal);
      });
    }

    void IMainWindow.OnAddDeletedFile(AddDeletedFileRequest request)
    {
      // BeginInvoke queues the update without waiting, so the calling thread is not blocked.
      Dispatcher.BeginInvoke(() =>
      {
        FolderContentsPanel.AddDeletedFile(request);
      });
    }

    void IMainWindow.OnAddedNewFolder(TreeNodeInfo parentInfo, TreeNodeDirectoryInfo newDirectoryInfo)
    {
      Dispatcher.Invoke(() =>
      {
        FolderTree.OnAddedNewFolder(parentInfo, newDirectoryInfo);
      });
    }

    void IMainWindow.OnAddLogEntry(LogEntry logEntry)
    {
      Dispatcher.BeginInvoke(() =>
      {
        // The text returned by the log panel is echoed into the progress dialog when that dialog
        // is in use.
        string text = LogPanel.Add(logEntry);
        if (App.Current.UserSettings.UseScanProgressDlg && ScanProcgressDlg != null)
        {
          ScanProcgressDlg.ProgressText.Text = text;
          ScanProcgressDlg.ProgressText.ToolTip = text;
        }
      });
    }

    bool IMainWindow.OnAddNetLocation(NetLocationSetting netLocationSetting)
    {
      return Dispatcher.Invoke(() =>
      {
        return FolderTree.AddNetLocation(netLocationSetting);
      });
    }

    bool IMainWindow.OnPreviewDeviceContents(LoadDeviceContentsRequest request)
    {
      return Dispatcher.Invoke(() =>
      {
        //
        // First try and load the device contents and then update the list of details about the directory in progress
        //
        if (!FolderContentsPanel.LoadFiles(null))
        {
          return false;
        }

        if (!SearchResultPanel.Initialize(request.LocationName, null))
        {
          return false;
        }

        // The folder contents tab is recorded as the one to return to, but the log tab is shown
        // for now, so restoring ActiveTabIndex later lands on the folder contents.
        ActiveTabIndex = FolderContentsTabIndex;
        ContentTabs.SelectedIndex = LogTabIndex;
        
        return true;
      });
    }

    bool IMainWindow.OnPreviewDirectory(LoadDirectoryFilesRequest request)
    {
      return Dispatcher.Invoke(() =>
      {
        string pathNormal = request?.Location ?? string.Empty;
        var directoryInfo = request?.Directory;

        //
        // First try and load the directory files and then update the list of details about the directory in progress
        //
        if (!FolderContentsPanel.LoadFiles(request))
        {
          return false;
        }

        if (!SearchResultPanel.Initialize(pathNormal, directoryInfo))
        {
          return false;
        }

        // Unlike the device case, the folder contents tab is shown straight away.
        ContentTabs.SelectedIndex = FolderContentsTabIndex;

        return true;
      });
    }

    void IMainWindow.OnSetProgressText(string text, string toolTip)
    {
      Dispatcher.BeginInvoke(() =>
      {
        if (App.Current.UserSettings.UseScanProgressDlg && ScanProcgressDlg != null)
        {
          ScanProcgressDlg.ProgressText.Text = text;
          ScanProcgressDlg.ProgressText.ToolTip = toolTip;
        }
      });
    }

    void IMainWindow.OnUpdateFolderTree(UpdateFolderTreeRequest request)
    {
      Dispatcher.Invoke(() =>
      {
        FolderTree.Update(request);
      });
    }

    void IMainWindow.SetProgress(bool visible, double percentage)
    {
      // Invoke waits, so successive progress calls from a worker reach the UI in order.
      Dispatcher.Invoke(() =>
      {
        if (App.Current.UserSettings.UseScanProgressDlg)
        {
          //
          // Use a scan progress dialog
          //
          if (!visible)
          {
            // Clearing PromptOnClosing lets the dialog close without asking; if it is already
            // closing, only the reference is dropped.
            if (ScanProcgressDlg != null)
            {
              if (!ScanProcgressDlg.IsClosing)
              { 
                ScanProcgressDlg.PromptOnClosing = false;
                ScanProcgressDlg.Close();
              }
              ScanProcgressDlg = null;
            }
            return;
          }

          if (ScanProcgressDlg == null)
          {
            // Show is modeless, so WS_DISABLED is added to the main window's style to block input
            // to it during the scan.
            ScanProcgressDlg = new ScanProcgressDlg() { Owner = this };
            IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            int windowStyle = Win32.GetWindowLongA(hwnd, Win32.GWL_STYLE);
            Win32.SetWindowLongA(hwnd, Win32.GWL_STYLE, windowStyle | Win32.WS_DISABLED);
            ScanProcgressDlg.Show();
          }

          // Tag holds the highest percentage shown so far, or -1 when unset, so progress only
          // moves forward: with Tag at 40.0, a call with 35.0 changes nothing, while 42.5 updates
          // the bar and the title.
          if (((ScanProcgressDlg.ProgressBar.Tag != null) ? ((double)ScanProcgressDlg.ProgressBar.Tag) : -1.0) < percentage)
          {
            ScanProcgressDlg.ProgressBar.Tag = percentage;
            ScanProcgressDlg.ProgressBar.Value = percentage;
            ScanProcgressDlg.Title = 
              $"{Properties.Resources.ScanProgressDlg_Title} ({percentage:f1}{Properties.Resources.PercentCompletedInTitle})";
          }
        }
        else
        {
          //
          // Use the status bar
          //
          if (visible && ProgressBarContainer.Visibility == Visibility.Collapsed)
          {
            ProgressBarContainer.Visibility = Visibility.Visible;
          }
          else if (!visible && ProgressBarContainer.Visibility == Visibility.Visible)
          {
            ProgressBarContainer.Visibility = Visibility.Collapsed;
            // Clearing Tag on hide resets the forward-only check so the next run can start from a
            // low value.
            ProgressBar.Tag = null;
          }
          if (((ProgressBar.Tag != null) ? ((double)ProgressBar.Tag) : -1.0) < percentage)
          {
            ProgressBar.Tag = percentage;
            ProgressBar.Value = percentage;
            // The f1 format gives one decimal place, so 42.5 is shown followed by the
            // percent-completed text.
            ProgressBar.ToolTip = $"{percentage:f1}{Properties.Resources.PercentCompleted}";
          }
        }

      });
    }

    void IMainWindow.SetStatusText(string statusText)
    {
      Dispatcher.Invoke(() =>
      {
        StatusText.Text = statusText;
      });
    }

    bool IMainWindow.StopDeviceScan()
    {
      return Dispatcher.Invoke(() =>
      {
        return FolderTree.StopDeviceScan();
      });
    }
    #endregion

    private void OnLoadDataCompleted()
    {
      ContentTabs.SelectedIndex = ActiveTabIndex;
    }

    private void OnLoadingFolderData()
    {
      // The selected tab is saved before switching to the log, so OnLoadDataCompleted can put it
      // back.
      ActiveTabIndex = ContentTabs.SelectedIndex;
      ContentTabs.SelectedIndex = LogTabIndex;
    }
    private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
    {
      //
      // Show the about dialog.
      //
      AboutDlg aboutDlg = new()
      {
        Owner = Application.Current.MainWindow
      };
      // ShowDialog blocks until the about dialog closes; its result is discarded.
      _ = aboutDlg.ShowDialog();
    }

    private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
    {
      // Nothing happens if there is no current application.
      if (App.Current == null)
      {
        return;
      }

      //
      // Exit the Application
      //
      Close();
    }

    private void HelpTocMenuItem_Click(object sender, RoutedEventArgs e)
    {
      App.Current.ShowHelpDlg(string.Empty, string.Empty, null!);
    }

    private void SettingsMenuItem_Click(object sender, RoutedEventArgs e)
    {
      //
      // Show the Settings dialog
      //
      SettingsDlg settingsDlg = new()
      {
        Owner = Application.Current.MainWindow
      };
      _ = settingsDlg.ShowDialog();
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      //
      // Confirm that the user really wants to close the application
      //
      if (SearchResultPanel.AllFileListItems.Count > 0)
      {
        if (App.Current.ShowMessageBox(
          Properties.Resources.ConfirmationShutdownMsg,
          Properties.Resources.ConfirmDlgBoxTitle,
          MessageBoxButton.YesNo,
          MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
          e.Cancel = true;
        }
      }
    }

    private void ProgressBarContainer_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      //
      // This works around an issue with the status bar not resizing the progressbar to fit the status item.
      //
      ProgressBar.Width = ProgressBarContainer.ActualWidth;
      ProgressBar.Height = ProgressBarContainer.ActualHeight;
    }

    private async void DocsBtn_Click(object sender, RoutedEventArgs e)
    {
      // Each shortcut button resolves a special folder and has FolderTree navigate to it
      // asynchronously.
      string myDocumentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
      await FolderTree.SetPathAsync(myDocumentsPath);
    }

    private async void PicturesBtn_Click(object sender, RoutedEventArgs e)
    {
      string myPicturesPath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
      await FolderTree.SetPathAsync(myPicturesPath);
    }

    private async void MusicBtn_Click(object sender, RoutedEventArgs e)
    {
      string musicPath = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
      await FolderTree.SetPathAsync(musicPath);
    }

    private async void VideosBtn_Click(object sender, RoutedEventArgs e)
    {
      string myVideosPath = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
      await FolderTree.SetPathAsync(myVideosPath);
    }

    private async void DownloadsBtn_Click(object sender, RoutedEventArgs e)
    {
      // Environment.SpecialFolder has no Downloads entry, so the path comes from the known-folder
      // lookup; an empty result shows an error instead of navigating.
      string downloadsPath = Win32.GetKnownFolderPath(Win32.KnownFolder.Downloads);

      if (string.IsNullOrEmpty(downloadsPath))
      {
        App.Current.ShowMessageBox(
          Properties.Resources.MainWindow_NoDownloadPath,
          Properties.Resources.WindowsErrorTitle,
          MessageBoxButton.OK,
          MessageBoxImage.Error);
        return;
      }

      await FolderTree.SetPathAsync(downloadsPath);
    }
  }
}
