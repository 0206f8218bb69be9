/*
 * Wraps one Win32_Volume WMI object together with the DiskInfo it was paired with, reading each
 * WMI property live through typed getters. As an IDevice, its path is the trimmed device id and
 * its size is the capacity. When the volume has a drive letter, the constructor also builds a
 * RootDirectoryInfo, which lists the root's subfolders right away; volumes without a letter get no
 * root and report no contents. GetFirstDisk is a separate static lookup that asks Windows which
 * disk holds a volume and finds that disk in a given list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using WinFileSearch.Interfaces;
using Microsoft.Win32.SafeHandles;
using System.Runtime.Versioning;

namespace WinFileSearch.Models
{
    /// <summary>
    /// Represents a volume of a disk, backed by a Win32_Volume WMI object.
    /// </summary>
    [SupportedOSPlatform("windows10.0")]
    class VolumeInfo : IDevice
    {
        /// <summary>
        /// Supplies BytesPerSector for IDevice, so a null disk makes that property throw.
        /// </summary>
        public DiskInfo Disk { get; private set; }

        /// <summary>
        /// Every getter reads from this object on each call, with no caching; a null WMI value
        /// comes back as null.
        /// </summary>
        public ManagementObject Volume { get; private set; }
        public UInt16? Access         {
            get { return (UInt16?)Volume.Properties["Access"].Value; }
        }

        public Boolean? Automount     {
            get { return (Boolean?)Volume.Properties["Automount"].Value; }
        }

        public UInt16? Availability => (UInt16?)Volume.Properties["Availability"].Value;

        public UInt64? BlockSize      {
            get { return (UInt64?)Volume.Properties["BlockSize"].Value; }
        }

        public UInt64? Capacity       {
            get { return (UInt64?)Volume.Properties["Capacity"].Value; }
        }

        public String Caption         {
            get { return (String)Volume.Properties["Caption"].Value; }
        }

        public UInt32? ConfigManagerErrorCode => (UInt32?)Volume.Properties["ConfigManagerErrorCode"].Value;

        public Boolean? ConfigManagerUserConfig => (Boolean?)Volume.Properties["ConfigManagerUserConfig"].Value;

        public String CreationClassName {
            get { return (String)Volume.Properties["CreationClassName"].Value; }
        }

        public String Description     {
            get { return (String)Volume.Properties["Description"].Value; }
        }

        public String DeviceID        {
            get
            {
                // Trailing backslashes are stripped, and a null or empty id becomes an empty
                // string, so this getter never returns null.
                var deviceId = (string)Volume.Properties["DeviceID"].Value;
                
                if (string.IsNullOrEmpty(deviceId))
                {
                    return string.Empty;
                }
                
                return deviceId.TrimEnd('\\');
            }
        }

        public Boolean? DirtyBitSet   {
            get { return (Boolean?)Volume.Properties["DirtyBitSet"].Value; }
        }

        public String DriveLetter     {
            get { return (String)Volume.Properties["DriveLetter"].Value; }
        }

        public UInt32? DriveType      {
            get { return (UInt32?)Volume.Properties["DriveType"].Value; }
        }

        public Boolean? ErrorCleared => (Boolean?)Volume.Properties["ErrorCleared"].Value;

        public String ErrorDescription => (String)Volume.Properties["ErrorDescription"].Value;

        public String ErrorMethodology => (String)Volume.Properties["ErrorMethodology"].Value;

        public String FileSystem      {
            get { return (String)Volume.Properties["FileSystem"].Value; }
        }

        public UInt64? FreeSpace      {
            get { return (UInt64?)Volume.Properties["FreeSpace"].Value; }
        }

        public Boolean? IndexingEnabled {
            get { return (Boolean?)Volume.Properties["IndexingEnabled"].Value; }
        }

        public DateTime? InstallDate  {
            // WMI returns dates as DMTF text, which ManagementDateTimeConverter turns into a
            // DateTime; a value that is not a string gives null.
            get { return Volume.Properties["InstallDate"].Value is string date ? ManagementDateTimeConverter.ToDateTime(date) : null; }
        }

        public String Label           {
            get { return (String)Volume.Properties["Label"].Value; }
        }

        public UInt32? LastErrorCode  {
            get { return (UInt32?)Volume.Properties["LastErrorCode"].Value; }
        }

        internal Int32? Locale        {
            // Read from the object's qualifiers, not its properties.
            get { return (Int32?)Volume.Qualifiers["Locale"].Value; }
        }

        public UInt32? MaximumFileNameLength => (UInt32?)Volume.Properties["MaximumFileNameLength"].Value;

        public String Name            {
            get { return (String)Volume.Properties["Name"].Value; }
        }

        public UInt64? NumberOfBlocks {
            get { return (UInt64?)Volume.Properties["NumberOfBlocks"].Value; }
        }

        public String PNPDeviceID     {
            get { return (String)Volume.Properties["PNPDeviceID"].Value; }
        }

        public IReadOnlyList<UInt16> PowerManagementCapabilities {
            // A null WMI value yields null here, not an empty list.
            get { return (UInt16[])Volume.Properties["PowerManagementCapabilities"].Value; }
        }

        public Boolean? PowerManagementSupported {
            get { return (Boolean?)Volume.Properties["PowerManagementSupported"].Value; }
        }

        public String Purpose         {
            get { return (String)Volume.Properties["Purpose"].Value; }
        }

        public Boolean? QuotasEnabled {
            get { return (Boolean?)Volume.Properties["QuotasEnabled"].Value; }
        }

        public Boolean? QuotasIncomplete {
            get { return (Boolean?)Volume.Properties["QuotasIncomplete"].Value; }
        }

        public Boolean? QuotasRebuilding {
            get { return (Boolean?)Volume.Properties["QuotasRebuilding"].Value; }
        }

        public String Status          {
            get { return (String)Volume.Properties["Status"].Value; }
        }

        public UInt16? StatusInfo     {
            get { return (UInt16?)Volume.Properties["StatusInfo"].Value; }
        }

        public String SystemCreationClassName {
            get { return (String)Volume.Properties["SystemCreationClassName"].Value; }
        }

        public String SystemName      {
            get { return (String)Volume.Properties["SystemName"].Value; }
        }

        public UInt32? SerialNumber   {
            get { return (UInt32?)Volume.Properties["SerialNumber"].Value; }
        }

        public Boolean? SupportsDiskQuotas { 
            get { return (Boolean?)Volume.Properties["SupportsDiskQuotas"].Value; }
        }

        public Boolean? SupportsFileBasedCompression {
            get { return (Boolean?)Volume.Properties["SupportsFileBasedCompression"].Value; }
        }

        public IDirectory RootDirectory { get; private set; }

        uint? IDevice.BytesPerSector => Disk.BytesPerSector;

        string IDevice.Path
        {
            get
            {
                // DeviceID already trims and never returns null, so this yields either an empty
                // string or the trimmed id.
                var deviceId = DeviceID;

                if (string.IsNullOrEmpty(deviceId))
                {
                    return deviceId;
                }

                return deviceId.TrimEnd('\\');
            }
        }

        /// <summary>
        /// Null when WMI reports no capacity.
        /// </summary>
        ulong? IDevice.Size => Capacity;
        /// <summary>
        /// Returns the first disk of a volume.
        /// </summary>
        /// <param name="deviceId">The device id of the volume to lookup.</param>
        /// <param name="disks">The list of disks where to search the matching disk.</param>
        /// <returns>Returns the Disk object containing the volume or null if it's not found</returns>
        public static DiskInfo GetFirstDisk(string deviceId, IReadOnlyList<DiskInfo> disks)
        {
            // Opens the volume device, minus its trailing backslash, for reading while letting
            // others read, write and delete; the using declaration closes the handle when the
            // method exits.
            using var volumeHandle = new SafeFileHandle(Win32.CreateFileW(deviceId.TrimEnd('\\'),
                                              Win32.GENERIC_READ,
                                              Win32.FILE_SHARE_READ | Win32.FILE_SHARE_WRITE | Win32.FILE_SHARE_DELETE,
                                              IntPtr.Zero,
                                              Win32.OPEN_EXISTING,
                                              Win32.FILE_FLAG_NO_BUFFERING | 0x00000040,
                                              IntPtr.Zero), true);

            // A failed open throws the exception for the last Win32 error instead of returning
            // null.
            if (volumeHandle.IsInvalid)
            {
                int error = Marshal.GetHRForLastWin32Error();
                Marshal.ThrowExceptionForHR(error);
            }

            var extents = new Win32.VOLUME_DISK_EXTENTS();

            // The buffer is sized to the managed struct, whose Extents field holds a single
            // extent.
            int size = Marshal.SizeOf(extents);

            IntPtr ptrExtents = IntPtr.Zero;

            try
            {
                ptrExtents = Marshal.AllocHGlobal(size);

                uint bytesReturned = 0;

                var ioControlResult = Win32.DeviceIoControl(volumeHandle,
                                                            Win32.IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS,
                                                            IntPtr.Zero,
                                                            0,
                                                            ptrExtents,
                                                            size,
                                                            ref bytesReturned,
                                                            IntPtr.Zero);

                // Zero means the call failed. ERROR_MORE_DATA, reported when the volume has more
                // extents than fit, is let through and the buffer is read anyway; any other error
                // throws.
                if (ioControlResult == 0)
                {
                    var lastError = Marshal.GetLastWin32Error();

                    if (lastError != Win32.ERROR_MORE_DATA)
                    {
                        Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                    }
                }

                // Copies the unmanaged result into the struct, and only the disk number of its one
                // extent is used.
                Marshal.PtrToStructure(ptrExtents, extents);

                // Matches that disk number against DiskInfo.Index; an extent on disk 1 returns the
                // entry whose Index is 1, and no match returns null.
                return disks.FirstOrDefault(d => d.Index == extents.Extents.DiskNumber);
            }
            finally
            {
                // Freed on every path, including the throws inside the try block.
                if (ptrExtents != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptrExtents);
                }
            }
        }

        public VolumeInfo(DiskInfo disk, ManagementObject volume)
        {
            Disk = disk;
            Volume = volume;

            // A drive letter of "D:" gives a root of "D:\"; with no letter, RootDirectory stays
            // null.
            var driveLetter = DriveLetter;

            if (!String.IsNullOrEmpty(driveLetter))
            {
                // RootDirectoryInfo lists subfolders in its constructor, so building a VolumeInfo
                // already touches the file system.
                RootDirectory = new RootDirectoryInfo(driveLetter + "\\");
            }
        }

        public string GetDisplayName()
        {
            // Name "C:\" with Label "System" gives "C:\ (System)"; an empty label, or one equal to
            // the name, gives just the name.
            if (!string.IsNullOrEmpty(Name))
            {
                if ((Label == Name) || string.IsNullOrEmpty(Label))
                {
                    return Name;
                }

                return $"{Name} ({Label})";
            }

            // With no name, the label is followed directly by the quoted device id, e.g. Data(ID
            // "…"), with no space before the parenthesis.
            return $"{Label}(ID \"{DeviceID}\")";
        }

        public bool HasContents()
        {
            // False when there is no root; otherwise it returns RootDirectoryInfo's cached answer,
            // so changes on the volume after the first call are not seen.
            return (RootDirectory is not null) && RootDirectory.HasContents();
        }
    }
}
