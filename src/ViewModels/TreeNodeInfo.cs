/*
 * The abstract base for every folder-tree node model. Subclasses supply names, a description,
 * properties, an optional directory and icon TextBlocks. The base holds the shared icon fonts and
 * size, two load flags, a content-updated callback, and a default routine that previews a node's
 * directory.
 */
using System.Windows;
using System.Windows.Controls;
using WinFileSearch.Interfaces;
using WinFileSearch.Requests;

namespace WinFileSearch.ViewModels;

internal abstract class TreeNodeInfo
{
	/// <summary>
	/// Class-name properties are dropped when device properties are copied. Subclasses can override
	/// ExcludedProperties to change the set.
	/// </summary>
	private static readonly IReadOnlySet<string> _ExcludedProperties = new HashSet<string>() { "CreationClassName", "SystemCreationClassName" };

	protected const int IconSize = 14;

	/// <summary>
	/// Both fonts are read from the application resources when the class is first used, so those
	/// resource keys must be loaded before any node is created.
	/// </summary>
	protected static readonly System.Windows.Media.FontFamily SolidIconFont = (System.Windows.Media.FontFamily)App.Current.Resources["Fa6FreeSolid"];

	protected static readonly System.Windows.Media.FontFamily RegularIconFont = (System.Windows.Media.FontFamily)App.Current.Resources["Fa6FreeRegular"];

	public abstract TextBlock CreateCollapsedIcon();

	public abstract TextBlock? CreateExpandedIcon();

	public abstract IDirectory? GetDirectory();

	public abstract IReadOnlyDictionary<string, string> GetProperties();

	public abstract string GetDisplayName();

	public abstract string GetName();

	public abstract string GetFullName();

	public abstract string GetDescription();

	public bool SubdirectoriesLoaded
	{
		get;
		set;
	}

	public bool DataLoadingCompleted
	{
		get;
		set;
	}

	protected virtual IReadOnlySet<string> ExcludedProperties => _ExcludedProperties;

	public virtual ContentUpdatedEventHandler? OnContentUpdated
	{
		get;
		set;
	}

	protected abstract bool HasContents();

	public virtual void UpdateIcons(TextBlock collapsedIcon, TextBlock? expandedIcon)
	{
	}

	internal virtual bool LoadDirectoryContents(FolderTreeView folderTreeView, IFolderTreeItem folderTreeViewItem)
	{
		// A node without a directory returns false before any request is built.
		if (GetDirectory() is not IDirectory directory)
		{
			return false;
		}
		var request = new LoadDirectoryFilesRequest(folderTreeViewItem, directory);
		// The short-circuit order matters: the preview is checked first, the device scan is
		// stopped only if a preview is allowed, and the preview starts only if the scan stopped.
		// Any false result skips the later steps.
		return App.Current.CanPreviewDirectory(request) && folderTreeView.StopDeviceScan() && App.Current.PreviewDirectory(request);
	}

	public delegate void ContentUpdatedEventHandler(TreeNodeInfo sender, EventArgs e);
}
