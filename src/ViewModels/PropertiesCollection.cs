/*
 * An observable list of name/value string pairs that adds nothing to ObservableCollection.
 */
using System.Collections.ObjectModel;

namespace WinFileSearch.ViewModels;

internal class PropertiesCollection : ObservableCollection<KeyValuePair<string, string>>
{
}
