/*
 * A tree node for an IDirectory that takes its name, full name, description and properties
 * straight from the directory. It draws folder glyphs in the solid font when the directory has
 * contents and in the regular font otherwise. The constructor subscribes to the directory's
 * content-added event and re-raises it through OnContentUpdated with this node as sender. A
 * listener can then call UpdateIcons to switch the font when contents arrive.
 */
using System.IO;
using System.Windows.Controls;
using WinFileSearch.Interfaces;

namespace WinFileSearch.ViewModels;

internal class TreeNodeDirectoryInfo : TreeNodeInfo
{
	/// <summary>
	/// These glyph code points are rendered by the icon fonts. The logical-drive node reuses both.
	/// </summary>
	public const string FolderIcon = "\uf07b";

	public const string OpenFolderIcon = "\uf07c";

	public virtual IDirectory Directory
	{
		get;
		init;
	}

	public TreeNodeDirectoryInfo(IDirectory directory)
	{
		Directory = directory;
		// The subscription gives the directory a reference to this node for as long as it lasts.
		Directory.OnContentAdded += OnDirectoryContentAdded;
	}

	private void OnDirectoryContentAdded(IDirectory sender, EventArgs e)
	{
		// The event is raised only when a handler is set, and the sender is the node rather than
		// the directory.
		OnContentUpdated?.Invoke(this, e);
	}

	public override IDirectory GetDirectory()
	{
		return Directory;
	}

	public override IReadOnlyDictionary<string, string> GetProperties()
	{
		return Directory.GetProperties();
	}

	public override string GetName()
	{
		return Directory.Name;
	}

	public override string GetDisplayName()
	{
		return Directory.Name;
	}

	public override string GetFullName()
	{
		return Directory.FullName;
	}

	public override string GetDescription()
	{
		// The description is the full path, the same string as GetFullName.
		return Directory.FullName;
	}

	public override TextBlock CreateCollapsedIcon()
	{
		return new TextBlock()
		{
			Text = FolderIcon,
			FontFamily = HasContents() ? SolidIconFont : RegularIconFont,
			FontSize = IconSize,
			HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
			VerticalAlignment = System.Windows.VerticalAlignment.Center,
		};
	}

	protected override bool HasContents()
	{
		return Directory.HasContents();
	}

	public override TextBlock CreateExpandedIcon()
	{
		return new TextBlock()
		{
			Text = OpenFolderIcon,
			FontFamily = HasContents() ? SolidIconFont : RegularIconFont,
			FontSize = IconSize,
			HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
			VerticalAlignment = System.Windows.VerticalAlignment.Center,
		};
	}

	/// <summary>
	/// Only the font family is recomputed. The glyph text and foreground colour set at creation,
	/// such as the DarkGray of the deleted-directory subclass, are left as they are.
	/// </summary>
	public override void UpdateIcons(TextBlock collapsedIcon, TextBlock? expandedIcon)
	{
		var family = HasContents() ? SolidIconFont : RegularIconFont;
		collapsedIcon.FontFamily = family;
		if (expandedIcon != null)
		{
			expandedIcon.FontFamily = family;
		}
	}
}
