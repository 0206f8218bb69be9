/*
 * A directory node for a network location. It shows a caller-given name instead of the directory
 * name and a solid Wi-Fi glyph, with no expanded icon. Loading, properties and full name all come
 * from TreeNodeDirectoryInfo.
 */
using System.Windows.Controls;
using WinFileSearch.Interfaces;

namespace WinFileSearch.ViewModels;

internal class TreeNodeNetLocationInfo : TreeNodeDirectoryInfo
{
	private const string WifiIcon = "\uf1eb";

	private readonly string _DisplayName;

	public TreeNodeNetLocationInfo(string networkLocationName, IDirectory directory) : base(directory)
	{
		_DisplayName = networkLocationName;
	}

	public override string GetDisplayName()
	{
		return _DisplayName;
	}

	/// <summary>
	/// The font here does not depend on contents at creation, but the inherited UpdateIcons can
	/// still switch it to regular when the directory is empty.
	/// </summary>
	public override TextBlock CreateCollapsedIcon()
	{
		return new TextBlock()
		{
			Text = WifiIcon,
			FontFamily = SolidIconFont,
			FontSize = IconSize,
			HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
			VerticalAlignment = System.Windows.VerticalAlignment.Center,
		};
	}

	public override TextBlock? CreateExpandedIcon()
	{
		return null;
	}
}
