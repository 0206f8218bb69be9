/*
 * Wraps one MSFT_PhysicalDisk WMI object and exposes its properties as typed getters that read the
 * object again on each access. Nothing is cached, so every value reflects the ManagementObject
 * currently held in PhysicalDisk. The numeric constants name the codes those properties return,
 * and the two enums at the end reuse some of them. GetProperties turns a few of the values into
 * display text and writes them into a dictionary the caller supplies, keyed by localized resource
 * names.
 */
using System.Collections.Generic;
using System.Management;
using System.Runtime.Versioning;

namespace WinFileSearch.Models
{
    /// <summary>
    /// Represents a physical disk, read from the MSFT_PhysicalDisk WMI class.
    /// https://learn.microsoft.com/en-us/previous-versions/windows/desktop/stormgmt/msft-physicaldisk
    /// </summary>
    [SupportedOSPlatform("windows10.0")]
    class PhysicalDiskInfo
    {
        /// <summary>
        /// HealthStatus codes. GetProperties gives WARNING and UNHEALTHY their own text and writes
        /// any other code, HEALTHY and UNKNOWN included, as its number, so HEALTHY becomes "0".
        /// </summary>
        public const ushort HEALTHSTATUS_HEALTHY = 0;
        public const ushort HEALTHSTATUS_WARNING = 1;
        public const ushort HEALTHSTATUS_UNHEALTHY = 2;
        public const ushort HEALTHSTATUS_UNKNOWN = 5;

        /// <summary>
        /// BusType codes. GetProperties writes BusType as a raw number and never turns it into one
        /// of these names; STORAGE_BUS_TYPE below takes its NVMe value from here.
        /// </summary>
        public const ushort BUSTYPE_UNKNOWN = 0;
        public const ushort BUSTYPE_SCSI = 1;
        public const ushort BUSTYPE_ATAPI = 2;
        public const ushort BUSTYPE_ATA = 3;
        public const ushort BUSTYPE_IEEE_1394 = 4;
        public const ushort BUSTYPE_SSA = 5;
        public const ushort BUSTYPE_FIBRE_CHANNEL = 6;
        public const ushort BUSTYPE_USB = 7;
        public const ushort BUSTYPE_RAID = 8;
        public const ushort BUSTYPE_iSCSI = 9;
        public const ushort BUSTYPE_SAS = 10;
        public const ushort BUSTYPE_SATA = 11;
        public const ushort BUSTYPE_SD = 12;
        public const ushort BUSTYPE_MMC = 13;
        public const ushort BUSTYPE_MAX = 14;
        public const ushort BUSTYPE_FILE_BACKED_VIRTUAL = 15;
        public const ushort BUSTYPE_STORAGE_SPACES = 16;
        public const ushort BUSTYPE_NVME = 17;
        public const ushort BUSTYPE_MICROSOFT_RESERVED = 18;

        /// <summary>
        /// Only these four MediaType codes are named here; MEDIA_TYPE below takes its HDD and SSD
        /// values from them.
        /// </summary>
        public const ushort MEDIATYPE_UNSPECIFIED = 0;
        public const ushort MEDIATYPE_HDD = 3;
        public const ushort MEDIATYPE_SSD = 4;
        public const ushort MEDIATYPE_SCM = 5;

        /// <summary>
        /// Every getter below reads a property by name from this object and casts the boxed value.
        /// A null WMI value therefore comes back as null for the nullable and reference types, and
        /// a null PhysicalDisk makes any getter throw NullReferenceException. It is settable, so
        /// replacing it changes what all later reads return.
        /// </summary>
        public ManagementObject PhysicalDisk { get; set; }

        public ushort? UniqueIdFormat
        {
            get { return (ushort?)PhysicalDisk.Properties["UniqueIdFormat"].Value; }
        }

        public string DeviceId
        {
            get { return (string)PhysicalDisk.Properties["DeviceId"].Value; }
        }

        public string FriendlyName
        {
            get { return (string)PhysicalDisk.Properties["FriendlyName"].Value; }
        }

        public ushort? HealthStatus
        {
            get { return (ushort?)PhysicalDisk.Properties["HealthStatus"].Value; }
        }

        public ushort[] OperationalStatus
        {
            get { return (ushort[])PhysicalDisk.Properties["OperationalStatus"].Value; }
        }

        public string[] OperationalDetails
        {
            get { return (string[])PhysicalDisk.Properties["OperationalDetails"].Value; }
        }

        public string PhysicalLocation
        {
            get { return (string)PhysicalDisk.Properties["PhysicalLocation"].Value; }
        }

        public ulong? VirtualDiskFootprint
        {
            get { return (ulong?)PhysicalDisk.Properties["VirtualDiskFootprint"].Value; }
        }


        public ushort? Usage
        {
            get { return (ushort?)PhysicalDisk.Properties["Usage"].Value; }
        }

        public ushort[] SupportedUsages
        {
            get { return (ushort[])PhysicalDisk.Properties["SupportedUsages"].Value; }
        }

        public string Description
        {
            get { return (string)PhysicalDisk.Properties["Description"].Value; }
        }

        public string PartNumber
        {
            get { return (string)PhysicalDisk.Properties["PartNumber"].Value; }
        }

        public string FirmwareVersion
        {
            get { return (string)PhysicalDisk.Properties["FirmwareVersion"].Value; }
        }

        public string SoftwareVersion
        {
            get { return (string)PhysicalDisk.Properties["SoftwareVersion"].Value; }
        }

        public ulong? Size
        {
            get { return (ulong?)PhysicalDisk.Properties["Size"].Value; }
        }

        public ulong? AllocatedSize
        {
            get { return (ulong?)PhysicalDisk.Properties["AllocatedSize"].Value; }
        }

        public ushort? BusType
        {
            get { return (ushort?)PhysicalDisk.Properties["BusType"].Value; }
        }

        public bool? IsWriteCacheEnabled
        {
            get { return (bool?)PhysicalDisk.Properties["IsWriteCacheEnabled"].Value; }
        }

        public bool? IsPowerProtected
        {
            get { return (bool?)PhysicalDisk.Properties["IsPowerProtected"].Value; }
        }

        public ulong? PhysicalSectorSize
        {
            get { return (ulong?)PhysicalDisk.Properties["PhysicalSectorSize"].Value; }
        }

        public ulong? LogicalSectorSize
        {
            get { return (ulong?)PhysicalDisk.Properties["LogicalSectorSize"].Value; }
        }

        public uint? SpindleSpeed
        {
            get { return (uint?)PhysicalDisk.Properties["SpindleSpeed"].Value; }
        }

        public bool? IsIndicationEnabled
        {
            get { return (bool?)PhysicalDisk.Properties["IsIndicationEnabled"].Value; }
        }

        public ushort? EnclosureNumber
        {
            get { return (ushort?)PhysicalDisk.Properties["EnclosureNumber"].Value; }
        }

        public ushort? SlotNumber
        {
            get { return (ushort?)PhysicalDisk.Properties["SlotNumber"].Value; }
        }

        public bool? CanPool
        {
            get { return (bool?)PhysicalDisk.Properties["CanPool"].Value; }
        }

        public ushort[] CannotPoolReason
        {
            get { return (ushort[])PhysicalDisk.Properties["CannotPoolReason"].Value; }
        }

        public string OtherCannotPoolReasonDescription
        {
            get { return (string)PhysicalDisk.Properties["OtherCannotPoolReasonDescription"].Value; }
        }

        public bool? IsPartial
        {
            get { return (bool?)PhysicalDisk.Properties["IsPartial"].Value; }
        }

        public ushort? MediaType
        {
            get { return (ushort?)PhysicalDisk.Properties["MediaType"].Value; }
        }

        /// <summary>
        /// Only stores the object; no WMI property is read until a getter is called.
        /// </summary>
        public PhysicalDiskInfo(ManagementObject physicalDisk)
        {
            PhysicalDisk = physicalDisk;
        }

        /// <summary>
        /// Writes through the indexer, so keys already in the dictionary are overwritten instead of
        /// raising a duplicate-key error.
        /// </summary>
        public void GetProperties(Dictionary<string, string> properties)
        {
            // Read once into a local so the WMI property is not fetched again for the switch and
            // the default branch.
            ushort? healthStatus = HealthStatus;

            // With no health status this key is not written at all, and any earlier entry under
            // that name is left as it was.
            if (healthStatus != null)
            {
                switch (healthStatus)
                {
                    case PhysicalDiskInfo.HEALTHSTATUS_WARNING:
                        properties[Properties.Resources.PropertyName_HealthStatus] = Properties.Resources.DiskHealthWarning;
                        break;

                    case PhysicalDiskInfo.HEALTHSTATUS_UNHEALTHY:
                        properties[Properties.Resources.PropertyName_HealthStatus] = Properties.Resources.DiskUnhealthy;
                        break;

                    default:
                        // For example, HEALTHY (0) is written as "0" and UNKNOWN (5) as "5".
                        properties[Properties.Resources.PropertyName_HealthStatus] = healthStatus.Value.ToString();
                        break;
                }
            }

            // These strings are stored exactly as WMI returned them, null included.
            properties[Properties.Resources.PropertyName_FirmwareVersion] = FirmwareVersion;
            properties[Properties.Resources.PropertyName_FriendlyName] = FriendlyName;
            properties[Properties.Resources.PropertyName_PartNumber] = PartNumber;
            // Calling ToString on a null ushort? gives an empty string, so a missing MediaType or
            // BusType is stored as "" rather than skipped. A present value is stored as its
            // number, for example "4" for SSD, not as a name.
            properties[Properties.Resources.PropertyName_PhysicalMediaType] = MediaType.ToString();
            properties[Properties.Resources.PropertyName_BusType] = BusType.ToString();
        }
    }

    /// <summary>
    /// MSFT_PhysicalDisk MediaType values that DiskInfo compares against.
    /// </summary>
    enum MEDIA_TYPE : ushort
    {
        /// <summary>
        /// Set from the constants so a raw MediaType value cast to this enum keeps its number; 4
        /// casts to SSD, and other codes cast to unnamed enum values.
        /// </summary>
        HDD = PhysicalDiskInfo.MEDIATYPE_HDD,
        SSD = PhysicalDiskInfo.MEDIATYPE_SSD,
    }

    /// <summary>
    /// MSFT_PhysicalDisk BusType values that DiskInfo compares against.
    /// </summary>
    enum STORAGE_BUS_TYPE : ushort
    {
        /// <summary>
        /// Tied to BUSTYPE_NVME in the same way, so a raw BusType of 17 casts to BusTypeNVMe.
        /// </summary>
        BusTypeNVMe = PhysicalDiskInfo.BUSTYPE_NVME,
    }
}
