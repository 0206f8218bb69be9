/*
 * Observable list of network location settings, for data binding.
 */
using System.Collections.ObjectModel;

namespace WinFileSearch.ViewModels;

internal class NetLocationSettingCollection : ObservableCollection<NetLocationSetting>
{
}
