using System;
using System.Windows;

namespace WinFileSearch
{
  /// <summary>
  /// Interaction logic for AboutDlg.xaml
  /// </summary>
  public partial class AboutDlg : Window
  {
    public AboutDlg()
    {
      InitializeComponent();
    }

    private void AboutDlg_Loaded(object sender, RoutedEventArgs e)
    {
      string yearString = DateTime.Now.Year.ToString();
      // Every occurrence of the fixed year in the resource text is replaced with the current year.
      CopyrightInfo.Text = WinFileSearch.Properties.Resources.AboutDlg_Copyright.Replace("2022", yearString);
      ResizeMode = ResizeMode.NoResize;
    }

    private void OkBtn_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }
  }
}
