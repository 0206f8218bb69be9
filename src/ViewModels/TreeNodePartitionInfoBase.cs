using System.Windows.Controls;
using System.Windows.Media;

using WinFileSearch.Interfaces;
using WinFileSearch.Models;

namespace WinFileSearch.ViewModels;

/// <summary>
/// 파티션 정보 베이스
/// </summary>
internal abstract class TreeNodePartitionInfoBase : TreeNodeDeviceInfo
{
	/// <summary>
	/// 생성자
	/// </summary>
	protected TreeNodePartitionInfoBase(IPartition device)
		: base(device)
	{
	}
	/// <summary>
	/// 파티션 읽기
	/// </summary>
	/// <param name="item">노드 항목</param>
	/// <returns>true=완료, false=미완료</returns>
	public abstract bool LoadContents(FolderTreeView folderTreeView, IFolderTreeItem item);
	/// <summary>
	/// 파티션 인터페이스
	/// </summary>
	public new IPartition Device => (IPartition)base.Device;
	/// <summary>
	/// 베이스 디렉토리
	/// </summary>
	public override IDirectory GetDirectory()
		=> Device.RootDirectory;
	/// <summary>
	/// Glyph from the solid icon font; the partition icon always uses the solid face regardless of
	/// contents.
	/// </summary>
	private const string PartitionIcon = "\xf547";
	/// <summary>
	/// 축소 아이콘
	/// </summary>
	public override TextBlock CreateCollapsedIcon() => new TextBlock
		{
			Text = PartitionIcon,
			FontFamily = SolidIconFont,
			FontSize = 14,
			HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
			VerticalAlignment = System.Windows.VerticalAlignment.Center
		};
	/// <summary>
	/// 확장 아이콘
	/// </summary>
	public override TextBlock? CreateExpandedIcon() => null;
	/// <summary>
	/// 검색 경과를 지운다
	/// </summary>
	public virtual void ClearScanResults()
	{
		// Clearing both flags makes the node reload its subdirectories and contents on the next
		// expand instead of reusing stale results.
		SubdirectoriesLoaded = false;
		DataLoadingCompleted = false;
		Device.ClearScanResults();
	}
}
