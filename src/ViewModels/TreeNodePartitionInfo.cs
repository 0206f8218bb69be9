/*
 * A tree node for a partition that uses the partition's display name for its name, display name
 * and full name. It loads contents through a device scan and not a directory preview, and it lists
 * the partition's logical drives among its properties.
 */
using System.Windows.Controls;
using WinFileSearch.Components;
using WinFileSearch.Interfaces;
using WinFileSearch.Properties;
using WinFileSearch.Requests;

namespace WinFileSearch.ViewModels;

internal class TreeNodePartitionInfo : TreeNodePartitionInfoBase
{
	public IPartition Partition => Device;

	public TreeNodePartitionInfo(IPartition partition) : base(partition)
	{
	}

	public override IReadOnlyDictionary<string, string> GetProperties()
	{
		var properties = Partition.GetProperties(ExcludedProperties);
		// The drive names are sorted and comma-joined into one entry, which is an empty string
		// when the partition holds no logical drive.
		properties.Add(Resources.LogicalDrivesInPartition, string.Join(", ", Partition.LogicalDrives.Select(d => d.Name).OrderBy(n => n)));
		return properties;
	}

	public override string GetDisplayName()
	{
		return Partition.GetDisplayName();
	}

	public override string GetName()
	{
		return Partition.GetDisplayName();
	}

	public override string GetFullName()
	{
		return Partition.GetDisplayName();
	}

	public override string GetDescription()
	{
		return Partition.GetDescription();
	}

	/// <summary>
	/// There are three steps: the app must allow a device preview, then the tree view starts the
	/// partition load, then the app starts the preview. If the last step fails, the tree view's
	/// device scan is stopped without asking, so the load from the second step is not left running.
	/// </summary>
	public override bool LoadContents(FolderTreeView folderTreeView, IFolderTreeItem item)
	{
		var request = new LoadPartitionContentsRequest(item, Partition);
		if (App.Current.CanPreviewDeviceContents(request) == false)
		{
			return false;
		}
		if (folderTreeView.LoadPartitionContents(request) == false)
		{
			return false;
		}
		if (App.Current.PreviewDeviceContents(request) == false)
		{
			folderTreeView.StopDeviceScanWithoutConfirmation();
			return false;
		}
		return true;
	}

	protected override bool HasContents()
	{
		return Partition.HasContents();
	}
}
