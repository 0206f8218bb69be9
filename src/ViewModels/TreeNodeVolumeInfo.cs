using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using WinFileSearch.Interfaces;
using WinFileSearch.Models;
using WinFileSearch.Properties;

namespace WinFileSearch.ViewModels;

/// <summary>
/// 하드웨어 볼륨 트리 노드
/// </summary>
internal class TreeNodeVolumeInfo : TreeNodeDeviceInfo
{

	/// <summary>
	/// 생성자
	/// </summary>
	/// <param name="volume">볼륨</param>
	public TreeNodeVolumeInfo(VolumeInfo volume) : base(volume)
	{
		Volume = volume;
	}
	/// <summary>
	/// 볼륨
	/// </summary>
	public VolumeInfo Volume { get; private set; }
	/// <summary>
	/// 볼륨 아이콘
	/// </summary>
	private const string VolumeIcon = "\xf02d";
	/// <summary>
	/// 구성 속성을 얻는다
	/// </summary>
	/// <returns>구성 속성</returns>
	public override IReadOnlyDictionary<string, string>? GetProperties()
	{
		// Volume properties come first, then physical disk properties are merged into the same
		// dictionary, so disk values can overwrite volume values with the same key.
		var properties = Volume.Volume.GetProperties(ExcludedProperties);
		Volume.Disk.PhysicalDisk?.GetProperties(properties);
		// Locale is added only when neither the volume nor the disk supplied it, so a provided
		// value is never replaced.
		if (!properties.ContainsKey($"{Resources.PropertyName_Locale}"))
			properties[$"{Resources.PropertyName_Locale}"] = Volume.Locale.ToString();
		return properties;
	}
	/// <summary>
	/// 표시명을 얻는다
	/// </summary>
	public override string GetDisplayName()
		=> Volume.GetDisplayName();
	/// <summary>
	/// 이름을 얻는다
	/// </summary>
	public override string GetName()
		=> Volume.GetDisplayName();
	/// <summary>
	/// 전명을 얻는다
	/// </summary>
	public override string GetFullName()
		=> Volume.GetDisplayName();
	/// <summary>
	/// 설명을 얻는다
	/// </summary>
	public override string GetDescription() => Volume.Disk.PhysicalDisk?.HealthStatus switch
	{
		PhysicalDiskInfo.HEALTHSTATUS_UNHEALTHY => $"{Resources.DiskUnhealthy}\r\n{Resources.VolumeLabel}{Volume.Label}",
		PhysicalDiskInfo.HEALTHSTATUS_WARNING => $"{Resources.DiskHealthWarning}\r\n{Resources.VolumeLabel}{Volume.Label}",
		_ => $"{Resources.VolumeLabel}{Volume.Label}",
	};
	/// <summary>
	/// 베이스 디렉토리
	/// </summary>
	public override IDirectory? GetDirectory()
		=> Volume.RootDirectory;
	/// <summary>
	/// 축소 아이콘
	/// </summary>
	public override TextBlock CreateCollapsedIcon()
	{
		var collapsedIcon = new TextBlock
		{
			Text = VolumeIcon,
			FontFamily = HasContents() ? SolidIconFont : RegularIconFont,
			FontSize = 14,
			HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
			VerticalAlignment = System.Windows.VerticalAlignment.Center
		};
		//건강 상태 : 주의
		switch (Volume.Disk.PhysicalDisk?.HealthStatus)
		{
			// Health status 2 is shown in red and 1 in orange, matching the unhealthy and warning
			// texts in GetDescription; any other value or a missing physical disk keeps the
			// default foreground.
			case PhysicalDiskInfo.HEALTHSTATUS_UNHEALTHY:
				collapsedIcon.Foreground = Brushes.Red;
				break;
			case PhysicalDiskInfo.HEALTHSTATUS_WARNING:
				collapsedIcon.Foreground = Brushes.Orange;
				break;
			default:
				break;
		}
		return collapsedIcon;
	}
	/// <summary>
	/// 확장 아이콘
	/// </summary>
	public override TextBlock? CreateExpandedIcon()
		=> null;
	/// <summary>
	/// A volume without a root directory counts as having no contents.
	/// </summary>
	protected override bool HasContents()
		=> Volume.RootDirectory?.HasContents() ?? false;
	/// <summary>
	/// 아이콘 갱신
	/// </summary>
	public override void UpdateIcons(
		TextBlock? collapsedIcon, TextBlock? expandedIcon)
	{
		var family = HasContents() ? SolidIconFont : RegularIconFont;
		// The collapsed icon must be non-null here; only the expanded icon may be absent.
		collapsedIcon!.FontFamily = family;
		if (expandedIcon != null)
			expandedIcon.FontFamily = family;
	}
}
