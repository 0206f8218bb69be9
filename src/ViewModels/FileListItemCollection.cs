/*
 * An observable list of FileListItem rows that adds nothing to ObservableCollection's change
 * notifications.
 */
using System.Collections.ObjectModel;

namespace WinFileSearch.ViewModels;

internal class FileListItemCollection : ObservableCollection<FileListItem>
{
}
