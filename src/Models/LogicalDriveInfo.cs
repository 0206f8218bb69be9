/*
 * Wraps a WMI logical-drive object and exposes its properties with typed getters. Each getter
 * reads the live value from the ManagementObject's property collection on every access, so nothing
 * is cached. The constructor also builds a root directory from the drive name. Matches links the
 * WMI view of a drive to a System.IO.DriveInfo.
 */
using System;
using System.Collections.Generic;
using System.Management;
using WinFileSearch.Interfaces;

namespace WinFileSearch.Models
{
	internal class LogicalDriveInfo
	{
		public WmiPartitionInfo Partition { get; private set; }
		/// <summary>
		/// Source of every WMI-backed getter below; it is set only in the constructor.
		/// </summary>
		public ManagementObject LogicalDrive { get; private set; }
		/// <summary>
		/// Value-type properties are cast to nullable types because WMI may return null for a
		/// property with no value.
		/// </summary>
		public UInt16? Access => (UInt16?) LogicalDrive.Properties["Access"].Value;
		public UInt16? Availability => (UInt16?) LogicalDrive.Properties["Availability"].Value;
		public UInt64? BlockSize => (UInt64?) LogicalDrive.Properties["BlockSize"].Value;
		/// <summary>
		/// Reference-type properties are cast directly and come back null when WMI has no value.
		/// </summary>
		public String Caption => (String) LogicalDrive.Properties["Caption"].Value;
		public Boolean? Compressed => (Boolean?) LogicalDrive.Properties["Compressed"].Value;
		public UInt32? ConfigManagerErrorCode => (UInt32?) LogicalDrive.Properties["ConfigManagerErrorCode"].Value;
		public Boolean? ConfigManagerUserConfig => (Boolean?) LogicalDrive.Properties["ConfigManagerUserConfig"].Value;
		public String CreationClassName => (String) LogicalDrive.Properties["CreationClassName"].Value;
		public String Description => (String) LogicalDrive.Properties["Description"].Value;
		public String DeviceId => (String) LogicalDrive.Properties["DeviceId"].Value;
		public UInt32? DriveType => (UInt32?) LogicalDrive.Properties["DriveType"].Value;
		public Boolean? ErrorCleared => (Boolean?) LogicalDrive.Properties["ErrorCleared"].Value;
		public String ErrorDescription => (String) LogicalDrive.Properties["ErrorDescription"].Value;
		public String ErrorMethodology => (String) LogicalDrive.Properties["ErrorMethodology"].Value;
		public String FileSystem => (String) LogicalDrive.Properties["FileSystem"].Value;
		public UInt64? FreeSpace => (UInt64?) LogicalDrive.Properties["FreeSpace"].Value;
		/// <summary>
		/// WMI returns dates as DMTF strings, which ManagementDateTimeConverter turns into a
		/// DateTime; any non-string value gives null.
		/// </summary>
		public DateTime? InstallDate => LogicalDrive.Properties["InstallDate"].Value is string date ? ManagementDateTimeConverter.ToDateTime(date) : null;
		public UInt32? LastErrorCode => (UInt32?) LogicalDrive.Properties["LastErrorCode"].Value;
		public UInt32? MaximumComponentLength => (UInt32?) LogicalDrive.Properties["MaximumComponentLength"].Value;
		public UInt32? MediaType => (UInt32?) LogicalDrive.Properties["MediaType"].Value;
		public String Name => (String) LogicalDrive.Properties["Name"].Value;
		public UInt64? NumberOfBlocks => (UInt64?) LogicalDrive.Properties["NumberOfBlocks"].Value;
		public String PNPDeviceID => (String) LogicalDrive.Properties["PNPDeviceID"].Value;
		public IReadOnlyList<UInt16> PowerManagementCapabilities => (UInt16[]) LogicalDrive.Properties["PowerManagementCapabilities"].Value;
		public Boolean? PowerManagementSupported => (Boolean?) LogicalDrive.Properties["PowerManagementSupported"].Value;
		public String ProviderName => (String) LogicalDrive.Properties["ProviderName"].Value;
		public String Purpose => (String) LogicalDrive.Properties["Purpose"].Value;
		public Boolean? QuotasDisabled => (Boolean?) LogicalDrive.Properties["QuotasDisabled"].Value;
		public Boolean? QuotasIncomplete => (Boolean?) LogicalDrive.Properties["QuotasIncomplete"].Value;
		public Boolean? QuotasRebuilding => (Boolean?) LogicalDrive.Properties["QuotasRebuilding"].Value;
		public UInt64? Size => (UInt64?) LogicalDrive.Properties["Size"].Value;
		public String Status => (String) LogicalDrive.Properties["Status"].Value;
		public UInt16? StatusInfo => (UInt16?) LogicalDrive.Properties["StatusInfo"].Value;
		public Boolean? SupportsDiskQuotas => (Boolean?) LogicalDrive.Properties["SupportsDiskQuotas"].Value;
		public Boolean? SupportsFileBasedCompression => (Boolean?) LogicalDrive.Properties["SupportsFileBasedCompression"].Value;
		public String SystemCreationClassName => (String) LogicalDrive.Properties["SystemCreationClassName"].Value;
		public String SystemName => (String) LogicalDrive.Properties["SystemName"].Value;
		public Boolean? VolumeDirty => (Boolean?) LogicalDrive.Properties["VolumeDirty"].Value;
		public String VolumeName => (String) LogicalDrive.Properties["VolumeName"].Value;
		public String VolumeSerialNumber => (String) LogicalDrive.Properties["VolumeSerialNumber"].Value;
		/// <summary>
		/// For a drive named "C:" this is a root directory for "C:\".
		/// </summary>
		public IDirectory RootDirectory { get; private set; }

		public LogicalDriveInfo(WmiPartitionInfo partition, ManagementObject drive)
		{
			this.Partition = partition;
			this.LogicalDrive = drive;
			this.RootDirectory = new RootDirectoryInfo(this.Name + "\\");
		}

		/// <summary>
		/// Appends the volume label in parentheses when there is one, e.g. "C:\ (System)";
		/// otherwise only the root path is returned.
		/// </summary>
		public string GetDisplayName()
		{
			var result = this.RootDirectory.FullName;
			var volumeName = this.VolumeName;
			if (!string.IsNullOrEmpty(volumeName))
			{
				result += $" ({volumeName})";
			}
			return result;
		}
		/// <summary>
		/// A System.IO drive matches only when its file system, label and total size equal the WMI
		/// values and its name starts with the WMI name. An empty or null WMI name never matches.
		/// </summary>
		internal bool Matches(System.IO.DriveInfo d)
		{
			if (d.DriveFormat != this.FileSystem)
			{
				return false;
			}
			if (d.VolumeLabel != this.VolumeName)
			{
				return false;
			}
			if (System.Convert.ToUInt64(d.TotalSize) != this.Size)
			{
				return false;
			}
			var name = this.Name;
			return !string.IsNullOrEmpty(name) && d.Name.StartsWith(name);
		}
	}
}
