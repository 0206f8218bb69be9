/*
 * A directory tree node that, once the base preview load succeeds, adds one child node for each
 * subdirectory if the tree item is still empty. It draws its icons DarkGray when the directory is
 * not in use. Children are plain TreeNodeDirectoryInfo nodes, so only this node has the extra
 * loading and grey icons.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using WinFileSearch.Components;
using WinFileSearch.Interfaces;

namespace WinFileSearch.ViewModels;

internal class TreeNodeDeletedDirectoryInfo : TreeNodeDirectoryInfo
{
	public TreeNodeDeletedDirectoryInfo(IDirectory deletedDirectory) : base(deletedDirectory)
	{
	}

	internal override bool LoadDirectoryContents(FolderTreeView folderTreeView, IFolderTreeItem folderTreeViewItem)
	{
		// A failed base load (no directory, preview refused, or the scan not stopped) ends here
		// with false and adds no children.
		if (!base.LoadDirectoryContents(folderTreeView, folderTreeViewItem))
		{
			return false;
		}
		// If the item already has children, nothing is added, so a repeated load does not
		// duplicate nodes.
		if (folderTreeViewItem.ItemCount > 0)
		{
			return true;
		}

		var subdirectories = GetDirectory()?.GetDirectories();
		// A null or empty subdirectory list still counts as success.
		if (subdirectories == null || subdirectories.Count == 0)
		{
			return true;
		}
		var appSettings = WinFileSearch.App.Current.UserSettings;
		foreach (var subdirectory in subdirectories)
		{
			var info = new TreeNodeDirectoryInfo(subdirectory);
			var treeItem = new FolderTreeViewItem(folderTreeView, info);
			// System subdirectories are still added but collapsed when the settings exclude system
			// files. The node exists either way.
			if ((subdirectory.Attributes & FileAttributes.System) == FileAttributes.System && !appSettings.IncludeSystemFiles)
			{
				treeItem.Visibility = Visibility.Collapsed;
			}
			folderTreeViewItem.AddItem(treeItem);
		}
		return true;
	}

	/// <summary>
	/// Only the foreground changes; the glyph and font come from the base directory icon.
	/// </summary>
	public override TextBlock CreateCollapsedIcon()
	{
		var collapsedIcon = base.CreateCollapsedIcon();
		if (!Directory.IsInUse)
		{
			collapsedIcon.Foreground = System.Windows.Media.Brushes.DarkGray;
		}
		return collapsedIcon;
	}

	public override TextBlock? CreateExpandedIcon()
	{
		var expandedIcon = base.CreateExpandedIcon();
		if (expandedIcon != null)
		{
			if (!Directory.IsInUse)
			{
				expandedIcon.Foreground = System.Windows.Media.Brushes.DarkGray;
			}
		}
		return expandedIcon;
	}
}
