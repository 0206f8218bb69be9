/*
 * A settings window for the network location list and three check boxes. The constructor copies
 * each saved location into the netLocationSettings resource collection and sets the check boxes
 * from the saved values. OK first refuses to proceed while any row has a validation error. It then
 * writes each changed check box to the settings, and the folder-tree ones also to an
 * UpdateFolderTreeRequest. It sorts the edited locations into new, modified and deleted, applies
 * additions and deletions to the saved list, sends the request to App.Current.OnUpdateFolderTree,
 * saves the settings and closes. The window height is fixed but follows changes in the grid's
 * height.
 */
namespace WinFileSearch
{
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;

    using WinFileSearch.Requests;
    using WinFileSearch.ViewModels;
    using WinFileSearch.Properties;
    using System.Collections.Generic;

    /// <summary>
    /// Interaction logic for SettingsDlg.xaml
    /// </summary>
    public partial class SettingsDlg : Window
    {
        /// <summary>
        /// Holds copies of the saved locations, so edits change nothing saved until OK applies
        /// them.
        /// </summary>
        internal NetLocationSettingCollection NetLocationSettings { get; private set; }


        public SettingsDlg()
        {
            InitializeComponent();
            NetLocationSettings = (NetLocationSettingCollection)Resources["netLocationSettings"];

            UserSettings settings = App.Current.UserSettings;

            foreach (var location in settings.NetworkLocations)
            {
                NetLocationSettings.Add(new NetLocationSetting() { Path = location.Path, Notes = location.Notes });
            }

            IncludePhysicalDrives.IsChecked = settings.IncludePhysicalDiskInfo;
            IncludeSystemFiles.IsChecked = settings.IncludeSystemFiles;
            UseScanProgressDlg.IsChecked = settings.UseScanProgressDlg;
        }


        private void NetLocationSettingsSource_Filter(object sender, System.Windows.Data.FilterEventArgs e)
        {
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {

            // If any row still has a validation error, nothing is applied and the dialog stays
            // open. ContainerFromIndex returns null for a row that has no container, which is
            // skipped.
            for (int index = 0; index < NetLocationSettings.Count; index++)
            {
                if (NetworkLocations.ItemContainerGenerator.ContainerFromIndex(index) is DataGridRow row && Validation.GetHasError(row))
                {
                    return;
                }
            }


            var settings = App.Current.UserSettings;
            // Only changed settings are written into the request; a check box that matches its
            // saved value leaves the matching request property untouched.
            UpdateFolderTreeRequest updateFolderTreesRequest = new UpdateFolderTreeRequest();

            // IsChecked is a nullable bool, so an indeterminate box counts as unchecked. A box
            // that is checked while the saved value is false sets both the setting and the request
            // to true.
            if (IncludePhysicalDrives.IsChecked == true && settings.IncludePhysicalDiskInfo != true)
            {
                updateFolderTreesRequest.IncludePhysicalDisks = settings.IncludePhysicalDiskInfo = true;
            }
            else
            {
                if (IncludePhysicalDrives.IsChecked != true && settings.IncludePhysicalDiskInfo == true)
                {
                    updateFolderTreesRequest.IncludePhysicalDisks = settings.IncludePhysicalDiskInfo = false;
                }
            }

            if (IncludeSystemFiles.IsChecked == true && settings.IncludeSystemFiles == false)
            {
                updateFolderTreesRequest.IncludeSystemFiles = settings.IncludeSystemFiles = true;
            }
            else
            {
                if (IncludeSystemFiles.IsChecked != true && settings.IncludeSystemFiles == true)
                {
                    updateFolderTreesRequest.IncludeSystemFiles = settings.IncludeSystemFiles = false;
                }
            }

            // This setting is changed only in the settings, not in the request, so it causes no
            // folder tree update.
            if (UseScanProgressDlg.IsChecked == true && settings.UseScanProgressDlg == false)
            {
                settings.UseScanProgressDlg = true;
            }
            else
            {
                if (UseScanProgressDlg.IsChecked != true && settings.UseScanProgressDlg == true)
                {
                    settings.UseScanProgressDlg = false;
                }
            }

            // Paths are matched without regard to case. A match copies the notes, and a path
            // differing only in case takes the new case and is reported as modified.
            foreach (var newLocation in NetLocationSettings)
            {
                var currentLocation = settings.NetworkLocations.FirstOrDefault(l => string.Compare(l.Path, newLocation.Path, true) == 0);

                if (null != currentLocation)
                {
                    currentLocation.Notes = newLocation.Notes;

                    if (currentLocation.Path != newLocation.Path)
                    {
                        currentLocation.Path = newLocation.Path;
                        updateFolderTreesRequest.ModifiedNetLocations.Add(currentLocation);
                    }

                    currentLocation.Notes = newLocation.Notes;
                }
                else
                {
                    // An unmatched entry goes into the request and, below, into the saved list.
                    // For example, a saved "\\srv\a" edited to "\\SRV\a" is matched instead, takes
                    // the new case and is listed as modified.
                    updateFolderTreesRequest.NewNetLocations.Add(newLocation);
                }
            }

            // This check is case-sensitive, unlike the matching above; a path whose case changed
            // already took the new case there, so it is not deleted.
            foreach (var currentLocation in settings.NetworkLocations)
            {
                if (!NetLocationSettings.Any(s => s.Path == currentLocation.Path))
                {
                    updateFolderTreesRequest.DeletedNetLocations.Add(currentLocation);
                }
            }

            // Deleted paths come from the saved list and new paths matched none of them, so
            // removal and addition never touch the same entry. The saved list is updated before
            // the request is sent and the settings are saved.
            _ = App.Current.UserSettings.NetworkLocations.RemoveAll(l => updateFolderTreesRequest.DeletedNetLocations.Any(s => s.Path == l.Path));
            App.Current.UserSettings.NetworkLocations.AddRange(updateFolderTreesRequest.NewNetLocations);
            App.Current.OnUpdateFolderTree(updateFolderTreesRequest);
            App.Current.SettingsManager.SaveSettings(settings);
            Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Fixes the height at its loaded value; WindowGrid_SizeChanged moves this limit as the
            // content grows or shrinks.
            MinHeight = MaxHeight = ActualHeight;
        }

        /// <summary>
        /// Shifts the minimum, maximum and current height by the same amount, so the window follows
        /// its content while the user still can't drag the height. For example, a grid growing from
        /// 300 to 340 adds 40 to all three. A previous height of 0 marks the first layout and is
        /// skipped, because Loaded sets the limits then.
        /// </summary>
        private void WindowGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!e.HeightChanged || e.PreviousSize.Height == 0)
            {
                return;
            }

            double delta = e.NewSize.Height - e.PreviousSize.Height;
            MaxHeight += delta;
            MinHeight += delta;
            Height += delta;
        }
    }
}
