/*
 * A dialog window whose code-behind only loads its XAML content.
 */
using System.Windows;
using System.Windows.Controls;

namespace WinFileSearch {
  public partial class PropertiesDlg : Window {
    public PropertiesDlg() {
      InitializeComponent();
    }
  }
}
