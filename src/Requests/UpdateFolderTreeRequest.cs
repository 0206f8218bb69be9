/*
 * Collects changes to the folder tree: two nullable switches for physical disks and system files,
 * and three lists of new, deleted and modified network locations. The lists start empty and can be
 * filled but not replaced.
 */
using System.Collections.Generic;
using WinFileSearch.ViewModels;

namespace WinFileSearch.Requests
{
    class UpdateFolderTreeRequest
    {
        public bool? IncludePhysicalDisks { get; set; }

        public bool? IncludeSystemFiles { get; set; }

        public List<NetLocationSetting> NewNetLocations { get; private set; }

        public List<NetLocationSetting> DeletedNetLocations { get; private set; }

        public List<NetLocationSetting> ModifiedNetLocations { get; private set; }

        public UpdateFolderTreeRequest()
        {
            NewNetLocations = new List<NetLocationSetting>();
            DeletedNetLocations = new List<NetLocationSetting>();
            ModifiedNetLocations = new List<NetLocationSetting>();
        }
    }
}
