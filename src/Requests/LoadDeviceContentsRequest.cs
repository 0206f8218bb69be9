/*
 * Base for device-loading requests: each subclass supplies a device stream, a Base64 startup
 * request and completion and cancellation hooks, while OnStartLoadingData returns true unless a
 * subclass overrides it.
 */
using WinFileSearch.Interfaces;
using WinFileSearch.Models;
using WinFileSearch.ViewModels;

namespace WinFileSearch.Requests
{
    abstract class LoadDeviceContentsRequest : LoadPropertiesRequest
    {
        /// <summary>
        /// Uses an as-cast, so a node of another type gives null despite the null-forgiving
        /// operator.
        /// </summary>
        public new TreeNodeDeviceInfo TreeNodeInfo { get { return (base.TreeNodeInfo as TreeNodeDeviceInfo)!; } }

        public LoadDeviceContentsRequest(IFolderTreeItem item) : base(item)
        {
        }

        public virtual bool OnStartLoadingData()
        {
            return true;
        }

        public abstract DeviceStream GetDeviceStream();

        public abstract string GetStartupRequest();

        public abstract void OnCompletedLoadingData();

        public abstract void OnCancelledLoadingData(string? message = null);
    }
}
