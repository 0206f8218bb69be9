/*
 * Describes one physical disk from a WMI disk drive object and builds the list of partitions found
 * on it. Most properties read the drive's WMI property bag on every access and unbox the value to
 * a nullable type, so a missing value reads as null. The constructor queries the associated
 * partitions and tries to parse each as NTFS, then FAT, and finally keeps it as unsupported.
 * Logical Disk Manager partitions only mark the disk as dynamic. Dynamic disks collect volumes
 * through AddVolume, and partitions found later can be merged in by offset through
 * TryAddDeletedPartition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

using WinFileSearch.Interfaces;
using WinFileSearch.NTFS;

namespace WinFileSearch.Models
{
   class DiskInfo : IDevice
   {
      public ManagementObject DiskDrive { get; private set; }
      public PhysicalDiskInfo PhysicalDisk { get; set; }

      /// <summary>
      /// Unboxing requires the boxed WMI value to be exactly the target type; a different numeric
      /// type throws InvalidCastException instead of converting.
      /// </summary>
      internal UInt16? Availability => (UInt16?)DiskDrive.Properties["Availability"].Value;
      /// <summary>
      /// Bytes per disk sector (with no formatting overhead)
      /// </summary>
      public UInt32? BytesPerSector => (UInt32?)DiskDrive.Properties["BytesPerSector"].Value;
      internal IReadOnlyCollection<UInt16> Capabilities => (UInt16[])DiskDrive.Properties["Capabilities"].Value;
      internal IReadOnlyCollection<string> CapabilityDescriptions => (string[])DiskDrive.Properties["CapabilityDescriptions"].Value;
      internal string Caption => (string)DiskDrive.Properties["Caption"].Value;
      internal string CompressionMethod => (string)DiskDrive.Properties["CompressionMethod"].Value;
      internal UInt32? ConfigManagerErrorCode => (UInt32?)DiskDrive.Properties["ConfigManagerErrorCode"].Value;
      internal bool? ConfigManagerUserConfig => (bool?)DiskDrive.Properties["ConfigManagerUserConfig"].Value;
      internal string CreationClassName => (string)DiskDrive.Properties["CreationClassName"].Value;
      internal UInt64? DefaultBlockSize => (UInt64?)DiskDrive.Properties["DefaultBlockSize"].Value;
      internal string Description => (string)DiskDrive.Properties["Description"].Value;
      internal string DeviceID => (string)DiskDrive.Properties["DeviceID"].Value;
      /// <summary>
      /// Not read from WMI. It stays null until the constructor meets a Logical Disk Manager
      /// partition, then becomes true; nothing here sets it to false.
      /// </summary>
      internal bool? Dynamic { get; set; }

      internal bool? ErrorCleared => (bool?)DiskDrive.Properties["ErrorCleared"].Value;
      internal string ErrorDescription => (string)DiskDrive.Properties["ErrorDescription"].Value;
      internal string ErrorMethodology => (string)DiskDrive.Properties["ErrorMethodology"].Value;
      internal string FirmwareRevision => (string)DiskDrive.Properties["FirmwareRevision"].Value;
      internal UInt32? Index => (UInt32?)DiskDrive.Properties["Index"].Value;
      /// <summary>
      /// WMI supplies dates as DMTF strings, which are converted here; any non-string value,
      /// including null, yields null.
      /// </summary>
      internal DateTime? InstallDate => DiskDrive.Properties["InstallDate"].Value is string date ? ManagementDateTimeConverter.ToDateTime(date) : null;
      internal string InterfaceType => (string)DiskDrive.Properties["InterfaceType"].Value;
      internal UInt32? LastErrorCode => (UInt32?)DiskDrive.Properties["LastErrorCode"].Value;
      /// <summary>
      /// Read from the object's qualifiers rather than its properties, as is UUID below.
      /// </summary>
      internal int? Locale => (int?)DiskDrive.Qualifiers["Locale"].Value;
      internal string Manufacturer => (string)DiskDrive.Properties["Manufacturer"].Value;
      internal UInt64? MaxBlockSize => (UInt64?)DiskDrive.Properties["MaxBlockSize"].Value;
      internal UInt64? MaxMediaSize => (UInt64?)DiskDrive.Properties["MaxMediaSize"].Value;
      internal bool? MediaLoaded => (bool?)DiskDrive.Properties["MediaLoaded"].Value;
      internal string MediaType => (string)DiskDrive.Properties["MediaType"].Value;
      internal UInt64? MinBlockSize => (UInt64?)DiskDrive.Properties["MinBlockSize"].Value;
      internal string Model => (string)DiskDrive.Properties["Model"].Value;
      internal string Name => (string)DiskDrive.Properties["Name"].Value;
      internal bool? NeedsCleaning => (bool?)DiskDrive.Properties["NeedsCleaning"].Value;
      internal UInt32? NumberOfMediaSupported => (UInt32?)DiskDrive.Properties["NumberOfMediaSupported"].Value;
      internal UInt32? Partitions => (UInt32?)DiskDrive.Properties["Partitions"].Value;
      internal string PNPDeviceID => (string)DiskDrive.Properties["PNPDeviceID"].Value;
      internal IReadOnlyCollection<UInt16> PowerManagementCapabilities => (UInt16[])DiskDrive.Properties["PowerManagementCapabilities"].Value;
      internal bool? PowerManagementSupported => (bool?)DiskDrive.Properties["PowerManagementSupported"].Value;
      internal UInt32? SCSIBus => (UInt32?)DiskDrive.Properties["SCSIBus"].Value;
      internal UInt16? SCSILogicalUnit => (UInt16?)DiskDrive.Properties["SCSILogicalUnit"].Value;
      internal UInt16? SCSIPort => (UInt16?)DiskDrive.Properties["SCSIPort"].Value;
      internal UInt16? SCSITargetId => (UInt16?)DiskDrive.Properties["SCSITargetId"].Value;
      internal UInt32? SectorsPerTrack => (UInt32?)DiskDrive.Properties["SectorsPerTrack"].Value;
      internal string SerialNumber => (string)DiskDrive.Properties["SerialNumber"].Value;
      internal UInt32? Signature => (UInt32?)DiskDrive.Properties["Signature"].Value;
      /// <summary>
      /// Same value as returned by IOCTL_DISK_GET_DRIVE_LAYOUT in DriveLayout.Length.
      /// </summary>
      internal UInt64? Size => (UInt64?)DiskDrive.Properties["Size"].Value;
      /// <summary>
      /// Convert.ToString turns a null value into an empty string, unlike the casts around it,
      /// which give null.
      /// </summary>
      internal string Status => Convert.ToString(DiskDrive.Properties["Status"].Value);
      internal UInt16? StatusInfo => (UInt16?)DiskDrive.Properties["StatusInfo"].Value;
      internal string SystemCreationClassName => (string)DiskDrive.Properties["SystemCreationClassName"].Value;
      internal string SystemName => (string)DiskDrive.Properties["SystemName"].Value;
      internal UInt64? TotalCylinders => (UInt64?)DiskDrive.Properties["TotalCylinders"].Value;
      /// <summary>
      /// The WinIoCtl.h value is DISK_GEOMETRY.TracksPerCylinder * DISK_GEOMETRY.Cylinders.
      /// </summary>
      internal UInt32? TotalHeads => (UInt32?)DiskDrive.Properties["TotalHeads"].Value;

      /// <summary>
      /// The WinIoCtl.h value is DISK_GEOMETRY.TracksPerCylinder * DISK_GEOMETRY.Cylinders * DISK_GEOMETRY.SectorsPerTrack.
      /// </summary>
      internal UInt64? TotalSectors => (UInt64?)DiskDrive.Properties["TotalSectors"].Value;
      internal UInt64? TotalTracks => (UInt64?)DiskDrive.Properties["TotalTracks"].Value;
      /// <summary>
      /// The WinIoCtl.h is DISK_GEOMETRY.TracksPerCylinder
      /// </summary>
      internal UInt32? TracksPerCylinder => (UInt32?)DiskDrive.Properties["TracksPerCylinder"].Value;
      internal string UUID => (string)DiskDrive.Qualifiers["UUID"].Value;

      /// <summary>
      /// The lifted == yields false, not null, when PhysicalDisk is null, so these three are never
      /// null despite their nullable type.
      /// </summary>
      internal bool? IsSSD => PhysicalDisk?.MediaType == (UInt16)MEDIA_TYPE.SSD;
      internal bool? IsHDD => PhysicalDisk?.MediaType == (UInt16)MEDIA_TYPE.HDD;
      internal bool? BusTypeIsNVMe => PhysicalDisk?.BusType == (UInt16)STORAGE_BUS_TYPE.BusTypeNVMe;

      public Exception? Error { get; init; }
      public List<IPartition> PartitionList { get; private set; }

      /// <summary>
      /// Filled only through AddVolume, so it stays empty for disks that are not marked Dynamic.
      /// </summary>
      List<VolumeInfo> _VolumeList = new();
      public IReadOnlyList<VolumeInfo> VolumeList => _VolumeList;

      /// <summary>
      /// The IDevice members map onto the WMI DeviceID and Size.
      /// </summary>
      string IDevice.Path => DeviceID;
      UInt64? IDevice.Size => Size;


      public DiskInfo(ManagementObject diskDrive)
      {
         DiskDrive = diskDrive;
         PartitionList = new();

         // The doubled braces produce literal braces, so the WQL query reads associators of {path}
         // where AssocClass = Win32_DiskDriveToDiskPartition and returns the disk's partition
         // objects.
         var partitions = new ManagementObjectSearcher(
             $"associators of {{{DiskDrive.Path.RelativePath}}} where AssocClass = Win32_DiskDriveToDiskPartition"
             ).Get().Cast<ManagementObject>();

         foreach (var p in partitions)
         {
            var partitionInfo = new WmiPartitionInfo(this, p);
            var type = partitionInfo.Type;
            // Partitions with no Type are skipped and never appear in PartitionList.
            if (!string.IsNullOrEmpty(type))
            {
               if (type.Contains("Logical Disk Manager"))
               {
                  // An LDM partition adds no entry to PartitionList; it only marks the disk as
                  // dynamic.
                  Dynamic = true;
               }
               else
               {
                  // In each attempt the partition is added before LoadLogicalDrives runs. Any
                  // exception from the NTFS attempt, including one thrown by LoadLogicalDrives
                  // after the add, moves on to the FAT attempt.
                  try
                  {
                     var fileSystem = new NtfsPartitionInfo(partitionInfo);
                     PartitionList.Add(fileSystem);
                     partitionInfo.LoadLogicalDrives();
                  }
                  catch
                  {
                     try
                     {
                        var fileSystem = new FAT.FatPartitionInfo(partitionInfo);
                        PartitionList.Add(fileSystem);
                        partitionInfo.LoadLogicalDrives();
                     }
                     catch
                     {
                        // This is the last resort; an exception here propagates out of the
                        // constructor.
                        var fileSystem = new UnsupportedPartitionInfo(partitionInfo);
                        PartitionList.Add(fileSystem);
                        partitionInfo.LoadLogicalDrives();
                     }
                  }
               }
            }

         }
      }


      /// <returns>true if has been added</returns>
      public bool TryAddDeletedPartition(IPartition deletedPartitionInfo, out IPartition partition)
      {
         // Partitions are matched only by PartitionOffset. If a partition at 1048576 is already
         // listed, an entry with that offset updates it through UpdateWith, the existing partition
         // is returned in partition, and the method returns false. An entry with a new offset is
         // appended, returned in partition, and the method returns true.
         var existing = PartitionList.FirstOrDefault((p) => p.PartitionOffset == deletedPartitionInfo.PartitionOffset);
         if (existing != null)
         {
            existing.UpdateWith(deletedPartitionInfo);
            partition = existing;
            return false;
         }
         PartitionList.Add(deletedPartitionInfo);
         partition = deletedPartitionInfo;
         return true;
      }

      public void AddVolume(VolumeInfo volume)
      {
         // Only a disk already marked Dynamic by the constructor accepts volumes; any other disk
         // throws a plain Exception.
         if (Dynamic == true)
         {
            _VolumeList.Add(volume);
         }
         else throw new Exception($"Volume list is used for dynamic drives only.");
      }

      public bool HasContents()
      {
         // True as soon as one partition reports contents; an empty PartitionList gives false.
         return PartitionList.Any(p => p.HasContents());
      }
   }
}
