/*
 * Wraps one WMI partition object together with the disk it belongs to. Its properties read from
 * the management object on each access and cast to nullable types, so a null value comes back as
 * null. LoadLogicalDrives fills the list of logical drives linked to the partition through a WMI
 * association query. The two boot-sector readers open the disk, move to the partition's starting
 * offset, then parse and validate a FAT or an NTFS boot sector, throwing when either step fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Principal;
using WinFileSearch.FAT;
using WinFileSearch.NTFS;
using WinFileSearch.Properties;

namespace WinFileSearch.Models
{
    internal class WmiPartitionInfo
    {
        internal const string PARTITION_TYPE_UNUSED = "Unused";
        internal const string PARTITION_TYPE_FAT12 = "12-bit FAT";
        internal const string PARTITION_TYPE_XENIX1 = "Xenix Type 1";
        internal const string PARTITION_TYPE_XENIX2 = "Xenix Type 2";
        internal const string PARTITION_TYPE_FAT16 = "16-bit FAT";
        internal const string PARTITION_TYPE_EX = "Extended Partition";
        internal const string PARTITION_TYPE_DOS_V4 = "MS-DOS V4 Huge";
        internal const string PARTITION_TYPE_INSTALLABLE_FS = "Installable File System";
        internal const string PARTITION_TYPE_POWERPC_REFERENCE_PLATFORM = "PowerPC Reference Platform";  // PReP
        internal const string PARTITION_TYPE_UNIX = "UNIX";
        internal const string PARTITION_TYPE_NTFS = "NTFS";
        internal const string PARTITION_TYPE_WIN95 = "Win95 w/Extended Int 13";
        internal const string PARTITION_TYPE_EX_EX13 = "Extended w/Extended Int 13";
        internal const string PARTITION_TYPE_LDM = "Logical Disk Manager";
        internal const string PARTITION_TYPE_UNKNOWN = "Unknown";

        public DiskInfo DiskInfo { get; private set; }
        public ManagementObject Partition { get; private set; }
        public ushort? Access => (ushort?)Partition["Access"];
        public ushort? Availability => (ushort?)Partition["Availability"];
        public ulong? BlockSize => (ulong?)Partition["BlockSize"];
        public bool? Bootable => (bool?)Partition["Bootable"];
        public bool? BootPartition => (bool?)Partition["BootPartition"];
        public string Caption => (string)Partition["Caption"];
        public uint? ConfigManagerErrorCode => (uint?)Partition["ConfigManagerErrorCode"];
        public bool? ConfigManagerUserConfig => (bool?)Partition["ConfigManagerUserConfig"];
        public string CreationClassName => (string)Partition["CreationClassName"];
        public string Description => (string)Partition["Description"];
        public string DeviceID => (string)Partition["DeviceID"];
        public uint? DiskIndex => (uint?)Partition["DiskIndex"];
        public bool? ErrorCleared => (bool?)Partition["ErrorCleared"];
        public string ErrorDescription => (string)Partition["ErrorDescription"];
        public string ErrorMethodology => (string)Partition["ErrorMethodology"];
        public uint? HiddenSectors => (uint?)Partition["HiddenSectors"];
        public uint? Index => (uint?)Partition["Index"];
        /// <summary>
        /// The value arrives as a DMTF date string and is converted with
        /// ManagementDateTimeConverter; any other value, null included, gives null.
        /// </summary>
        public DateTime? InstallDate => Partition["InstallDate"] is string date ? ManagementDateTimeConverter.ToDateTime(date) : null;
        public uint? LastErrorCode => (uint?)Partition["LastErrorCode"];
        public string Name => (string)Partition["Name"];
        public ulong? NumberOfBlocks => (ulong?)Partition["NumberOfBlocks"];
        public string PNPDeviceID => (string)Partition["PNPDeviceID"];
        public IReadOnlyList<ushort> PowerManagementCapabilities => (ushort[])Partition["PowerManagementCapabilities"];
        public bool? PowerManagementSupported => (bool?)Partition["PowerManagementSupported"];
        public bool? PrimaryPartition => (bool?)Partition["PrimaryPartition"];
        public string Purpose => (string)Partition["Purpose"];
        public bool? RewritePartition => (bool?)Partition["RewritePartition"];
        public ulong? Size => (ulong?)Partition["Size"];
        /// <summary>
        /// A missing starting offset is treated as 0, so this is never null, and the boot-sector
        /// readers rely on that when they take .Value.
        /// </summary>
        public ulong? StartingOffset => (ulong?)Partition["StartingOffset"] ?? 0;
        public string Status => (string)Partition["Status"];
        public ushort? StatusInfo => (ushort?)Partition["StatusInfo"];
        public string SystemCreationClassName => (string)Partition["SystemCreationClassName"];
        public string SystemName => (string)Partition["SystemName"];
        public string Type => (string)Partition["Type"];

        public IReadOnlyList<LogicalDriveInfo> LogicalDrives { get; private set; }
        /// <summary>
        /// LogicalDrives starts empty and stays empty until LoadLogicalDrives is called.
        /// </summary>
        public WmiPartitionInfo(DiskInfo diskInfo, ManagementObject partition)
        {
            DiskInfo = diskInfo;
            Partition = partition;
            LogicalDrives = new List<LogicalDriveInfo>();
        }

        /// <summary>
        /// Examples: Name and DeviceID both X give X. Name A with DeviceID B gives A (ID "B"). With
        /// no Name, DeviceID D and PNPDeviceID P give D(PNP ID "P").
        /// </summary>
        public string GetDisplayName()
        {
            if (!string.IsNullOrEmpty(Name))
            {
                if (DeviceID == Name)
                {
                    return Name;
                }
                return Name + " (ID \"" + DeviceID + "\")";
            }
            return DeviceID + "(PNP ID \"" + PNPDeviceID + "\")";
        }

        internal void LoadLogicalDrives()
        {
            List<LogicalDriveInfo> logicalDrives = new List<LogicalDriveInfo>();

            // Runs a WQL ASSOCIATORS OF query on the partition's relative path through the
            // Win32_LogicalDiskToPartition association. The doubled braces in the format string
            // produce the literal braces WQL needs around the path.
            foreach (ManagementObject queryObj1 in new ManagementObjectSearcher(string.Format("associators of {{{0}}} where AssocClass = Win32_LogicalDiskToPartition", Partition.Path.RelativePath)).Get().Cast<ManagementObject>())
            {
                LogicalDriveInfo logicalDrive = new(this, queryObj1);
                logicalDrives.Add(logicalDrive);
            }

            // The whole list is replaced, so a second call reloads the drives rather than
            // appending to them.
            LogicalDrives = logicalDrives;
        }

        /// <summary>
        /// The device stream covers the whole disk, so it is moved to the partition's start before
        /// the boot sector is read, and it is disposed when the method returns. A missing or
        /// invalid sector throws, so any returned value has passed Validate.
        /// </summary>
        internal FAT.BootSector? ReadFatBootSector()
        {
            using DeviceStream partitionStream = new DeviceStream(this.DiskInfo);
            ulong startingOffset = StartingOffset!.Value;
            partitionStream.Seek(startingOffset);

            FAT.BootSector? bootSector = FAT.BootSector.ReadFrom(partitionStream);
            if (bootSector == null)
            {
                throw new FAT.BootSectorException(false, Resources.FailedToReadBootSector);
            }

            if (!bootSector.Validate(out var errorMessages))
            {
                throw new FAT.BootSectorException(false, errorMessages);
            }

            return bootSector;
        }

        internal PartitionBootSector? ReadNtfsPartitionBootSector()
        {
            using DeviceStream deviceStream = new DeviceStream(this.DiskInfo);
            ulong startingOffset = StartingOffset!.Value;
            deviceStream.Seek(startingOffset);

            // Unlike the FAT reader, this reads the NTFS boot sector through a segment built from
            // the device stream, the starting offset and the partition Size, not from the device
            // stream itself.
            DeviceStreamSegment stream = new(deviceStream, startingOffset, Size);
            PartitionBootSector? bootSector = PartitionBootSector.ReadFrom(stream);
            if (bootSector == null)
            {
                throw new NTFS.BootSectorException(Resources.FailedToReadBootSector);
            }

            if (!bootSector.Validate(out var errorMessages))
            {
                throw new NTFS.BootSectorException(errorMessages);
            }

            return bootSector;
        }
    }
}
