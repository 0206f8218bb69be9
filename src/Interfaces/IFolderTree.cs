/*
 * Handles folder tree item expansion and left-button presses; the press handler returns a bool.
 */
namespace WinFileSearch.Interfaces;

internal interface IFolderTree
{
    public void OnFolderTreeItemExpanded(IFolderTreeItem treeViewItem);
    public bool OnMouseLeftButtonDown(IFolderTreeItem treeViewItem);
}
