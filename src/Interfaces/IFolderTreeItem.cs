/*
 * A folder tree node: its display name, selection state, backing TreeNodeInfo and child items,
 * with a flag showing whether subdirectories are loaded and methods to add or clear children.
 */
using System.Collections.Generic;
using WinFileSearch.ViewModels;

namespace WinFileSearch.Interfaces;

internal interface IFolderTreeItem
{
    public string LocationName { get; }
    public bool IsSelected { get; set; }
    public TreeNodeInfo TreeNodeInfo { get; }
    public bool SubdirectoriesLoaded { get; }
    public int ItemCount { get; }
    public IEnumerable<IFolderTreeItem> Items { get; }

    public void AddItem(IFolderTreeItem item);
    public void ClearItems();
    public IDirectory GetDirectory();
}
