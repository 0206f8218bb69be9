/*
 * A tree node for a logical drive. Its name, display name and description come from the
 * LogicalDriveInfo, and its properties come from the underlying drive object. It exposes the
 * drive's root directory, captured at construction, as its directory, so the base load routine
 * previews that root. Unlike directory nodes, it draws its icons in fixed fonts rather than
 * choosing them by contents.
 */
using System.Windows.Controls;
using WinFileSearch.Interfaces;
using WinFileSearch.Models;

namespace WinFileSearch.ViewModels;

internal class TreeNodeLogicalDriveInfo : TreeNodeInfo
{
	public LogicalDriveInfo LogicalDrive
	{
		get;
		private set;
	}

	private IDirectory? RootDirectory
	{
		get;
		set;
	}

	public TreeNodeLogicalDriveInfo(LogicalDriveInfo logicalDrive)
	{
		LogicalDrive = logicalDrive;
		// The root directory is read once, so a later change to logicalDrive.RootDirectory is not
		// seen by this node.
		RootDirectory = logicalDrive.RootDirectory;
	}

	public override IDirectory? GetDirectory()
	{
		return RootDirectory;
	}

	public override IReadOnlyDictionary<string, string> GetProperties()
	{
		return LogicalDrive.LogicalDrive.GetProperties(ExcludedProperties);
	}

	public override string GetDisplayName()
	{
		return LogicalDrive.GetDisplayName();
	}

	public override string GetName()
	{
		return LogicalDrive.Name ?? string.Empty;
	}

	public override string GetFullName()
	{
		return LogicalDrive.GetDisplayName();
	}

	public override string GetDescription()
	{
		// A drive with no volume name gets an empty description.
		return LogicalDrive.VolumeName ?? string.Empty;
	}

	public override TextBlock CreateCollapsedIcon()
	{
		return new TextBlock()
		{
			Text = TreeNodeDirectoryInfo.FolderIcon,
			FontFamily = SolidIconFont,
			FontSize = IconSize,
			HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
			VerticalAlignment = System.Windows.VerticalAlignment.Center,
		};
	}

	public override TextBlock? CreateExpandedIcon()
	{
		return new TextBlock()
		{
			Text = TreeNodeDirectoryInfo.OpenFolderIcon,
			FontFamily = RegularIconFont,
			FontSize = IconSize,
			HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
			VerticalAlignment = System.Windows.VerticalAlignment.Center,
		};
	}

	protected override bool HasContents()
	{
		return RootDirectory.HasContents();
	}
}
