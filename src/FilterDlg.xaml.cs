/*
 * Filter dialog whose SearchString dependency property binds two-way by default; OK sets
 * DialogResult to true and Cancel leaves it null. The window's height is pinned to its loaded
 * size, then shifted by the same amount whenever the inner grid's height changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace WinFileSearch
{
  /// <summary>
  /// Interaction logic for FilterDlg.xaml
  /// </summary>
  public partial class FilterDlg : Window, INotifyPropertyChanged
  {
    /// <summary>
    /// Event raised when a property changes.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    // Using a DependencyProperty as the backing store for SearchString. This enables animation, styling, binding, etc...
    public static readonly DependencyProperty SearchStringProperty = DependencyProperty.Register(
      nameof(SearchString),
      typeof(string),
      typeof(FilterDlg),
      new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// Only assignments through this wrapper raise PropertyChanged; bindings that write the
    /// dependency property directly bypass the setter.
    /// </summary>
    internal string SearchString
    {
      get { return (string)GetValue(SearchStringProperty); }
      set
      {
        SetValue(SearchStringProperty, value);
        NotifyPropertyChanged(nameof(SearchString));
      }
    }

    public FilterDlg()
    {
      InitializeComponent();
    }

    private void OkBtn_Click(object sender, RoutedEventArgs e)
    {
      DialogResult = true;
      Close();
    }

    private void CancelBtn_Click(object sender, RoutedEventArgs e)
    {
      DialogResult = null;
      Close();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      //
      // Prevent resizing of window vertically
      //
      MinHeight = MaxHeight = ActualHeight;
    }

    private void WindowGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      // The first layout pass, with a previous height of 0, is skipped because its delta would be
      // the whole grid height.
      if (!e.HeightChanged || e.PreviousSize.Height == 0)
      {
        return;
      }

      // Example: the grid grows from 200 to 230, so MinHeight, MaxHeight and Height all rise by
      // 30, keeping the window fixed at the new height.
      var delta = e.NewSize.Height - e.PreviousSize.Height;
      MaxHeight += delta;
      MinHeight += delta;
      Height += delta;
    }

    protected void NotifyPropertyChanged(string propertyName)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
  }
}
