/*
 * Wraps a network location setting to load, which only the class itself can change.
 */
using WinFileSearch.ViewModels;

namespace WinFileSearch.Requests
{
    class LoadNetLocationRequest
    {
        public NetLocationSetting NetLocationSetting { get; private set; }

        public LoadNetLocationRequest(NetLocationSetting netLocationSetting) 
        {
            NetLocationSetting = netLocationSetting;
        }
    }
}
