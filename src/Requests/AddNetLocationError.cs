/*
 * Pairs a network location setting with an exception, so the failure can be reported against that
 * setting.
 */
using System;
using WinFileSearch.Interfaces;
using WinFileSearch.ViewModels;

namespace WinFileSearch.Requests
{
    class AddNetLocationError
    {
        public NetLocationSetting Setting { get; init; }
        public Exception Error { get; init; }

        public AddNetLocationError(NetLocationSetting setting, Exception error)
        {
            Setting = setting;
            Error = error;
        }
    }
}
