using System;
using System.IO;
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

      // The help page ships beside the program; the type part of a topic ("type: name") names
      // its section, and no topic shows the top.
      var page = new UriBuilder(new Uri(Path.Combine(AppContext.BaseDirectory, "Help", "index.html")));
      if (!string.IsNullOrEmpty(helpTopic)) page.Fragment = helpTopic.Split(':')[0];
      HelpViewer.Source = page.Uri;
    }
  }
}
