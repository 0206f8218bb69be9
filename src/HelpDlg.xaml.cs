using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;
using WinFileSearch.Properties;

namespace WinFileSearch
{
  /// <summary>
  /// Interaction logic for HelpDlg.xaml
  /// </summary>
  public partial class HelpDlg : Window
  {
    /// <summary>
    /// Set once at construction; null or empty means no particular topic.
    /// </summary>
    public string HelpTopic { get; init; }

    public HelpDlg(string helpTopic = null)
    {
      InitializeComponent();
      HelpTopic = helpTopic;
    }
  }
}
