/*
 * Observable list of deleted-file items, so bound views update when it changes.
 */
using System.Collections.ObjectModel;

namespace WinFileSearch.ViewModels;

internal class DeletedFileListItemCollection : ObservableCollection<DeletedFileListItem>
{
}
