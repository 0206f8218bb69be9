/*
 * A partition node whose name comes from its on-disk offset rather than a display name. Its
 * properties merge the partition's own with those of its root directory, when one exists.
 * LoadContents always refuses. The collapsed icon turns DarkGray when the partition is not valid.
 */
using System.Windows.Controls;
using WinFileSearch.Components;
using WinFileSearch.Interfaces;
using WinFileSearch.Models;
using WinFileSearch.Properties;

namespace WinFileSearch.ViewModels;

internal class TreeNodeDeletedPartitionInfo : TreeNodePartitionInfoBase
{
	public IPartition DeletedPartitionInfo => Device;

	public TreeNodeDeletedPartitionInfo(IPartition deletedPartitionInfo) : base(deletedPartitionInfo)
	{
	}

	public override IReadOnlyDictionary<string, string> GetProperties()
	{
		// Partition properties are taken first, and a root-directory entry is added only for a key
		// that is neither present nor excluded. When both sources carry a key, the partition's
		// value wins.
		var properties = DeletedPartitionInfo.GetProperties(ExcludedProperties);
		if (DeletedPartitionInfo.RootDirectory != null)
		{
			foreach (var entry in DeletedPartitionInfo.RootDirectory.GetProperties())
			{
				if (!properties.ContainsKey(entry.Key) && !ExcludedProperties.Contains(entry.Key))
				{
					properties.Add(entry.Key, entry.Value);
				}
			}
		}
		return properties;
	}

	public override string GetDisplayName()
	{
		return GetName();
	}

	public override string GetName()
	{
		return GetName(Convert.ToInt64(DeletedPartitionInfo.PartitionOffset));
	}

	public static string GetName(long offsetOnDisk)
	{
		// The "n0" format adds group separators and no decimals in the current culture. For
		// example, offset 1048576 becomes the prefix followed by "1,048,576" under en-US.
		return Resources.PossiblePartitionPrefix + offsetOnDisk.ToString("n0");
	}

	public override string GetFullName()
	{
		return GetName();
	}

	public override string GetDescription()
	{
		return DeletedPartitionInfo.GetDescription();
	}

	public override bool LoadContents(FolderTreeView folderTreeView, IFolderTreeItem item)
	{
		// This node never starts a contents load, so expanding it triggers no device scan.
		return false;
	}

	public override TextBlock CreateCollapsedIcon()
	{
		var collapsedIcon = base.CreateCollapsedIcon();
		if (!DeletedPartitionInfo.IsValid)
		{
			collapsedIcon.Foreground = System.Windows.Media.Brushes.DarkGray;
		}
		return collapsedIcon;
	}

	protected override bool HasContents()
	{
		// A missing root directory counts as having no contents.
		return DeletedPartitionInfo.RootDirectory?.HasContents() ?? false;
	}
}
