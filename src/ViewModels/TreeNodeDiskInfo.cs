/*
 * A tree node for a physical disk. It merges disk-drive and physical-disk properties and builds a
 * display name from the index, the trimmed model, the basic or dynamic kind, and the size. Its
 * multi-line description starts with any health warning and then lists the logical drives. It has
 * no directory and no expanded icon. Its hard-drive glyph turns red or orange for unhealthy or
 * warning health.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WinFileSearch.Interfaces;
using WinFileSearch.Models;
using WinFileSearch.Properties;

namespace WinFileSearch.ViewModels;

internal class TreeNodeDiskInfo : TreeNodeDeviceInfo
{
	private const string HardDriveIcon = "\uf0a0";

	public DiskInfo Disk
	{
		get;
		private set;
	}

	public TreeNodeDiskInfo(DiskInfo disk) : base(disk)
	{
		Disk = disk;
	}

	public override IReadOnlyDictionary<string, string> GetProperties()
	{
		// Physical-disk properties are written into the same dictionary as the drive properties.
		// The three fallbacks below fill only keys that neither source supplied.
		var properties = Disk.DiskDrive.GetProperties(ExcludedProperties);
		if (Disk.PhysicalDisk != null)
		{
			Disk.PhysicalDisk.GetProperties(properties);
		}
		if (!properties.ContainsKey(Resources.PropertyName_Dynamic))
		{
			properties[Resources.PropertyName_Dynamic] = Disk.Dynamic.ToString();
		}
		if (!properties.ContainsKey(Resources.PropertyName_Locale))
		{
			properties[Resources.PropertyName_Locale] = Disk.Locale.ToString();
		}
		if (!properties.ContainsKey(Resources.PropertyName_UUID))
		{
			properties[Resources.PropertyName_UUID] = Disk.UUID;
		}
		// Logical drive names from every partition are flattened and sorted, so partitions holding
		// "D" and "C" give "C, D". With no drives, the value is an empty string.
		properties.Add(Resources.LogicalDrivesOnDisk, string.Join(", ", Disk.PartitionList.SelectMany(p => p.LogicalDrives.Select(d => d.Name)).OrderBy(n => n)));
		return properties;
	}

	public override string GetDisplayName()
	{
		return GetFullName();
	}

	public override string GetName()
	{
		return Disk.Name ?? string.Empty;
	}

	public override string GetFullName()
	{
		// For example, with disk index 1, model "XYZ 500 SATA Disk Device", Dynamic false and a
		// size, this builds prefix + "1 (XYZ 500, " + Basic + ", " + size text + ")".
		var fullName = Resources.DiskDescription_Prefix + Disk.Index.ToString() + " (";
		var model = Disk.Model;
		if (!string.IsNullOrEmpty(model))
		{
			// Only one bus suffix is stripped, since the branches are exclusive, and TrimEnd then
			// drops any leftover spaces.
			if (model.EndsWith(" SATA Disk Device"))
			{
				model = model.Substring(0, model.Length - " SATA Disk Device".Length).TrimEnd();
			}
			else if (model.EndsWith(" SCSI Disk Device"))
			{
				model = model.Substring(0, model.Length - " SCSI Disk Device".Length).TrimEnd();
			}
			// With a null or empty model, the model part and its comma are skipped entirely.
			fullName += model + ", ";
		}
		// Dynamic is compared with true, so both null and false show as Basic.
		fullName += Disk.Dynamic == true ? Resources.PropertyName_Dynamic : Resources.PropertyName_Basic;
		if (Disk.Size.HasValue)
		{
			fullName += ", " + Models.Utilities.SizeToString(Disk.Size.Value);
		}
		fullName += ")";
		return fullName;
	}

	public override string GetDescription()
	{
		var description = new System.Text.StringBuilder();
		// A missing physical disk gives a null status, which matches neither constant, so no
		// health line is written.
		var healthStatus = Disk.PhysicalDisk?.HealthStatus;
		if (healthStatus == PhysicalDiskInfo.HEALTHSTATUS_UNHEALTHY)
		{
			description.Append(Resources.DiskUnhealthy).Append("\r\n");
		}
		else if (healthStatus == PhysicalDiskInfo.HEALTHSTATUS_WARNING)
		{
			description.Append(Resources.DiskHealthWarning).Append("\r\n");
		}
		description.Append(Resources.LogicalDrivesOnDisk).Append(": ");
		var drivesList = string.Join(", ", Disk.PartitionList.SelectMany(p => p.LogicalDrives.Select(d => d.Name)).OrderBy(n => n));
		// An empty drive list shows the None resource instead of nothing.
		if (string.IsNullOrEmpty(drivesList))
		{
			description.Append(Resources.None);
		}
		else
		{
			description.Append(drivesList);
		}
		if (Disk.Size.HasValue)
		{
			// No separator is appended here, so any spacing before the size must come from the
			// SizeInDiskDescription resource.
			description.Append(Resources.SizeInDiskDescription).Append(Models.Utilities.SizeToString(Disk.Size.Value));
		}
		return description.ToString();
	}

	public override IDirectory? GetDirectory()
	{
		// Returning null makes the base LoadDirectoryContents return false for disk nodes.
		return null;
	}

	public override TextBlock CreateCollapsedIcon()
	{
		var collapsedIcon = new TextBlock()
		{
			Text = HardDriveIcon,
			FontFamily = HasContents() ? SolidIconFont : RegularIconFont,
			FontSize = IconSize,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
		};
		var healthStatus = Disk.PhysicalDisk?.HealthStatus;
		if (healthStatus == PhysicalDiskInfo.HEALTHSTATUS_UNHEALTHY)
		{
			collapsedIcon.Foreground = Brushes.Red;
		}
		else if (healthStatus == PhysicalDiskInfo.HEALTHSTATUS_WARNING)
		{
			collapsedIcon.Foreground = Brushes.Orange;
		}
		return collapsedIcon;
	}

	public override TextBlock? CreateExpandedIcon()
	{
		// Disk nodes have no expanded icon, and UpdateIcons allows for that with its null check.
		return null;
	}

	protected override bool HasContents()
	{
		return Device.HasContents();
	}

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
