/*
 * An abstract base for tree nodes backed by an IDevice. It stores the device and two settable scan
 * flags but adds no behaviour.
 */
using System.Windows.Controls;
using WinFileSearch.Interfaces;

namespace WinFileSearch.ViewModels;

internal abstract class TreeNodeDeviceInfo : TreeNodeInfo
{
	public bool Scanning
	{
		get;
		set;
	}

	public bool ScanCompleted
	{
		get;
		set;
	}

	public IDevice Device
	{
		get;
		set;
	}

	public TreeNodeDeviceInfo(IDevice device)
	{
		Device = device;
	}
}
