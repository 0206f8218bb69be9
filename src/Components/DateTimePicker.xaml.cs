/*
 * Keeps a nullable combined date-time in step with separate nullable date and time values, and
 * lets a button step the time forward. Setting SelectedDate or SelectedTime runs its callback,
 * which rebuilds SelectedDateTime from the changed part plus the rest of the current value,
 * falling back to DefaultTime or today when nothing is set. SelectedDateTime's callback then
 * pushes the full value back into SelectedDate and SelectedTime. Each handler compares only the
 * relevant fields before setting, so the three properties settle instead of re-triggering each
 * other. IncrementTime sizes its step by how fast clicks follow each other, remembering the
 * previous click in _LastTimePickTime.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace WinFileSearch.Components;

/// <summary>
/// DateTimePicker.xaml에 대한 상호 작용 논리
/// </summary>
public partial class DateTimePicker : UserControl, INotifyPropertyChanged
{
	/// <summary>
	/// 마지막으로 시간을 증가시킨 시각
	/// </summary>
	private DateTime? _LastTimePickTime;
	/// <summary>
	/// 디폴트의 타임 값
	/// </summary>
	public static readonly DependencyProperty DefaultTimeProperty =
		DependencyProperty.Register(
			nameof(DefaultTime),
			typeof(TimeSpan?), typeof(DateTimePicker),
			new FrameworkPropertyMetadata(
				defaultValue: null,
				FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
	/// <summary>
	/// 일시 선택 의존 속성
	/// </summary>
	public static readonly DependencyProperty SelectedDateTimeProperty =
		DependencyProperty.Register(
			nameof(SelectedDateTime),
			typeof(System.DateTime?), typeof(DateTimePicker),
			new UIPropertyMetadata((object?)null, SelectedDateTimeChanged));
	/// <summary>
	/// 일자 선택 의존 속성
	/// </summary>
	public static readonly DependencyProperty SelectedDateProperty =
		DependencyProperty.Register(nameof(SelectedDate), typeof(System.DateTime?),
			typeof(DateTimePicker),
			new UIPropertyMetadata((object?)null, SelectedDateChanged));
	/// <summary>
	/// 시간 선택 의존 속성
	/// </summary>
	public static readonly DependencyProperty SelectedTimeProperty =
		DependencyProperty.Register (
			nameof(SelectedTime), typeof(System.DateTime?),
			typeof(DateTimePicker),
			new UIPropertyMetadata((object?)null, SelectedTimeChanged));
	/// <summary>
	/// 생성자
	/// </summary>
	public DateTimePicker()
	{
			InitializeComponent();
	}
	/// <summary>
	/// 일시
	/// </summary>
	public System.DateTime? SelectedDateTime
	{
			get { return (System.DateTime?)GetValue(SelectedDateTimeProperty); }
			set { SetValue(SelectedDateTimeProperty, value); }
	}
	/// <summary>
	/// 일자
	/// </summary>
	public System.DateTime? SelectedDate
	{
			get { return (System.DateTime?)GetValue(SelectedDateProperty); }
			set { SetValue(SelectedDateProperty, value); }
	}
	/// <summary>
	/// 시간
	/// </summary>
	public System.DateTime? SelectedTime
	{
			get { return (System.DateTime?)GetValue(SelectedTimeProperty); }
			set { SetValue(SelectedTimeProperty, value); }
	}
	/// <summary>
	/// 디폴트의 타임 값
	/// </summary>
	public TimeSpan? DefaultTime
	{
			get { return (TimeSpan?)GetValue(DefaultTimeProperty); }
			set { SetValue(DefaultTimeProperty, value); }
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
	/// <summary>
	/// 이벤트 핸들러
	/// </summary>
	private void IncrementTime(object sender, RoutedEventArgs e)
	{
		// Read the clock once so that the elapsed-time check and the stored click time use the
		// same moment.
		var now = DateTime.Now;
		// The first click on an empty value only sets today at DefaultTime, or midnight when that
		// is null, and does not step.
		if (SelectedDateTime == null)
		{
			//일시가 지정되지 않았으면 기본값으로 설정된 시간을 지정
			SelectedDateTime = DefaultTime == null ? DateTime.Today
				: DateTime.Today + DefaultTime;
			_LastTimePickTime = now;
				return;
		}
		// Only hours, minutes and seconds are kept; milliseconds are dropped.
		var time = new TimeSpan(
			SelectedDateTime.Value.Hour,
			SelectedDateTime.Value.Minute,
			SelectedDateTime.Value.Second);
		if (_LastTimePickTime == null)
		{
			//시분초 = 1초 증가
			time += new TimeSpan(0, 0, 1);
		}
		else
		{
			var elapsed = now - _LastTimePickTime.Value;
			// The quicker the clicks, the larger the step: 500 ms after the last click adds 1
			// second, 200 ms adds 1 minute, 50 ms adds 1 hour.
			if (elapsed.TotalMilliseconds > 300)
				time += new TimeSpan(0, 0, 1);     //시분초 = 1초 증가
			else if (elapsed.TotalMilliseconds > 100)
				time += new TimeSpan(0, 1, 0);     //시분초 = 1분 증가
			else
				time += new TimeSpan(1, 0, 0);     //시분초 = 1시간 증가
		}
		// Traced: 23:30:00 plus 1 hour is 24:30:00, above a day, so it resets to 00:00:00 rather
		// than 00:30:00. 23:59:59 plus 1 second is exactly one day, not above it, but its Hours,
		// Minutes and Seconds are all 0, so it also becomes midnight.
		if (time.TotalMilliseconds > 24 * 60 * 60 * 1000)
			time = new TimeSpan(0, 0, 0);
		// The date part is reused, so the time wraps within the same day.
		SelectedDateTime = new DateTime(
				SelectedDateTime.Value.Year,
				SelectedDateTime.Value.Month,
				SelectedDateTime.Value.Day,
				time.Hours, time.Minutes, time.Seconds);
		_LastTimePickTime = now;
	}
	/// <summary>
	/// 일시 값 변경 이벤트 핸들러
	/// </summary>
	private static void SelectedDateTimeChanged(
			object sender, DependencyPropertyChangedEventArgs e)
	{
		if (sender is not DateTimePicker picker)
			return;
		// NewValue arrives boxed; anything that is not a DateTime is passed on as null.
		if (e.NewValue is System.DateTime dateTime)
			picker.OnSelectedDateTimeChanged(dateTime);
		else
			picker.OnSelectedDateTimeChanged(null);
	}
	/// <summary>
	/// 시간 값 변경 이벤트 핸들러
	/// </summary>
	private static void SelectedTimeChanged(
		object sender, DependencyPropertyChangedEventArgs e)
	{
		if (sender is not DateTimePicker picker)
			return;
		if (e.NewValue is DateTime d)
			picker.OnSelectedTimeChanged(d);
		else
			picker.OnSelectedTimeChanged(null);
	}
	/// <summary>
	/// 일자 값 변경 이벤트 핸들러
	/// </summary>
	private static void SelectedDateChanged(
		object sender, DependencyPropertyChangedEventArgs e)
	{
		if (sender is not DateTimePicker picker)
			return;
		if (e.NewValue is DateTime d)
			picker.OnSelectedDateChanged(d);
		else
			picker.OnSelectedDateChanged(null);
	}
	/// <summary>
	/// 변경 이벤트 핸들러
	/// </summary>
	private void OnSelectedDateChanged(DateTime? value)
	{
		var current = SelectedDateTime;
		if (value == null)
		{
			if (current != null)
				SetValue(SelectedDateTimeProperty, value);
		}
		else
		{
			// Returning when the day already matches stops the loop that starts when
			// SelectedDateTime's callback writes SelectedDate back.
			if (current != null &&
				current.Value.Year == value.Value.Year &&
				current.Value.Month == value.Value.Month &&
				current.Value.Day == value.Value.Day)
				return;
			// With no current value, DefaultTime 09:00 makes the picked date at 09:00; with
			// current 14:30:05, the picked date keeps 14:30:05.
			var dateTime = current == null
				? DefaultTime == null ? value.Value
				: value.Value + DefaultTime.Value
				: new DateTime(
					value.Value.Year,
					value.Value.Month,
					value.Value.Day,
					current.Value.Hour,
					current.Value.Minute,
					current.Value.Second);
			SetValue(SelectedDateTimeProperty, dateTime);
		}
	}

	/// <summary>
	/// 변경 이벤트 핸들러
	/// </summary>
	private void OnSelectedTimeChanged(DateTime? value)
	{
		var current = SelectedDateTime;
		DateTime? value_date = null;
		// Clearing the time does not clear SelectedDateTime: with current 10:15:00 and DefaultTime
		// 08:00, SelectedTime becomes the same date at 08:00, and that set re-enters this handler
		// and moves SelectedDateTime to 08:00.
		if (value == null)
		{
			if (current == null)
				return;
			value_date = new DateTime(current.Value.Year,
				current.Value.Month, current.Value.Day);
			if (DefaultTime != null)
				value_date = value_date.Value + DefaultTime.Value;
			if (current != value_date)
				SetValue(SelectedTimeProperty, value_date);
			else
				SetValue(SelectedTimeProperty, value);
		}
		else
		{
			if (current != null)
			{
				// A matching time returns early so the write-back from SelectedDateTime's callback
				// stops here.
				if (current.Value.Hour == value.Value.Hour &&
					current.Value.Minute == value.Value.Minute &&
					current.Value.Second == value.Value.Second)
					return;
				value_date = new DateTime(
					current.Value.Year,
					current.Value.Month,
					current.Value.Day,
					value.Value.Hour,
					value.Value.Minute,
					value.Value.Second);
			}
			else
				value_date = new DateTime(
					DateTime.Today.Year,
					DateTime.Today.Month,
					DateTime.Today.Day,
					value.Value.Hour,
					value.Value.Minute,
					value.Value.Second);
			if (current != value_date)
				SetValue(SelectedDateTimeProperty, value_date);
		}
	}
	/// <summary>
	/// 일시 값 변경 이벤트 핸들러
	/// </summary>
	private void OnSelectedDateTimeChanged(DateTime? dateTime)
	{
		if (dateTime == null)
		{
			// Clearing the combined value clears both parts.
			SetValue(SelectedDateProperty, dateTime);
			SetValue(SelectedTimeProperty, dateTime);
		}
		else
		{
			// The whole date-time is stored in SelectedDate and SelectedTime, not only the part
			// each one names.
			if (SelectedDate == null ||
				SelectedDate.Value.Year != dateTime.Value.Year ||
				SelectedDate.Value.Month != dateTime.Value.Month ||
				SelectedDate.Value.Day != dateTime.Value.Day)
				SetValue(SelectedDateProperty, dateTime);
			if (SelectedTime == null ||
				SelectedTime.Value.Hour != dateTime.Value.Hour ||
				SelectedTime.Value.Minute != dateTime.Value.Minute ||
				SelectedTime.Value.Second != dateTime.Value.Second)
				SetValue(SelectedTimeProperty, dateTime);
		}
	}
}
