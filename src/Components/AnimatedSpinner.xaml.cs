using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace WinFileSearch.Components;

/// <summary>
/// 회전 원형 표시기
/// </summary>
public partial class AnimatedSpinner : UserControl, INotifyPropertyChanged
{
	/// <summary>
	/// 반경의 의존 속성
	/// </summary>
	public static readonly DependencyProperty RadiusProperty =
		DependencyProperty.Register(
			nameof(Radius), typeof(double), typeof(AnimatedSpinner),
			new UIPropertyMetadata((double)20, RadiusChanged));
	/// <summary>
	/// 두께의 의존 속성
	/// </summary>
	public static readonly DependencyProperty ThicknessProperty =
		DependencyProperty.Register(
			nameof(Thickness), typeof(double), typeof(AnimatedSpinner),
			new UIPropertyMetadata((double)20, ThicknessChanged));
	/// <summary>
	/// 반경
	/// </summary>
	public double Radius
	{
		get => (double)GetValue(RadiusProperty);
		set => SetValue(RadiusProperty, value);
	}
	/// <summary>
	/// 두께
	/// </summary>
	public double Thickness
	{
		get => (double)GetValue(ThicknessProperty);
		set => SetValue(ThicknessProperty, value);
	}
	/// <summary>
	/// 반경 측정값 변경 이벤트 핸들러
	/// </summary>
	private static void RadiusChanged(
		object sender, DependencyPropertyChangedEventArgs e)
	{
		if (sender is AnimatedSpinner spinner)
		{
			// Diameter, ArcPath and the center coordinates are all derived from Radius, so each is
			// raised so bindings on them refresh too.
			spinner.OnPropertyChanged(nameof(Radius));
			spinner.OnPropertyChanged(nameof(Diameter));
			spinner.OnPropertyChanged(nameof(ArcPath));
			spinner.OnPropertyChanged(nameof(CenterX));
			spinner.OnPropertyChanged(nameof(CenterY));
		}
	}
	/// <summary>
	/// 두께 변경 핸들러
	/// </summary>
	private static void ThicknessChanged(
		object sender, DependencyPropertyChangedEventArgs e)
	{
		if (sender is AnimatedSpinner spinner)
			spinner.OnPropertyChanged(nameof(Thickness));
	}
	/// <summary>
	/// 중심 X 좌표
	/// </summary>
	public double CenterX => Radius;
	/// <summary>
	/// 중심 Y 좌표
	/// </summary>
	public double CenterY => Radius;
	/// <summary>
	/// 지름
	/// </summary>
	public double Diameter => Radius * 2.0;
	/// <summary>
	/// 경로
	/// </summary>
	public string ArcPath => $"M{Radius},0 " +
							$"A{Radius},{Radius},0,1,1,{Radius},{Diameter} " +
							$"A{Radius},{Radius},0,1,1,{Radius},0 Z";
	/// <summary>
	/// 생성자
	/// </summary>
	public AnimatedSpinner()
	{
		// Both dependency properties default to 20, so an unset spinner has Diameter 40 and stroke
		// thickness 20.
		InitializeComponent();
	}
	/// <summary>
	/// 변경 이벤트
	/// </summary>
	public event PropertyChangedEventHandler? PropertyChanged;
	/// <summary>
	/// 변경 이벤트
	/// </summary>
	protected virtual void OnPropertyChanged(string propertyName)
		=> PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
