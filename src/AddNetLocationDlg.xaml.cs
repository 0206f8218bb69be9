/*
 * Collects a network path and notes, validates the path, and hands both to the owning main window,
 * closing only when the owner accepts them. On load the window's height is pinned, its minimize
 * and maximize buttons are removed, and a message hook turns vertical edge hit-tests into plain
 * borders so only horizontal resizing remains.
 */
using System;
using System.Windows;
using WinFileSearch.Interfaces;
using WinFileSearch.Models;
using WinFileSearch.ViewModels;
using static System.Net.Mime.MediaTypeNames;
using Application = System.Windows.Application;

namespace WinFileSearch
{
  /// <summary>
  /// Interaction logic for AddNetLocationDlg.xaml
  /// </summary>
  public partial class AddNetLocationDlg : Window
  {
    public AddNetLocationDlg()
    {
      InitializeComponent();
    }

    private void AddBtn_Click(object sender, RoutedEventArgs e)
    {
      if (string.IsNullOrEmpty(NetworkLocation.Text))
      {
        MessageBox.Show(
          WinFileSearch.Properties.Resources.PleaseEnterNetLocation,
          Properties.Resources.NetLocationTitle,
          MessageBoxButton.OK,
          MessageBoxImage.Error);
        return;
      }
      else if (!NetLocationValidationRules.IsValidNetLocation(NetworkLocation.Text))
      {
        MessageBox.Show(
          WinFileSearch.Properties.Resources.InvalidNetPath,
          Properties.Resources.NetLocationTitle,
          MessageBoxButton.OK,
          MessageBoxImage.Error);
        return;
      }

      // If Owner is not an IMainWindow, the null result does not equal true, so the dialog stays
      // open, as it does when the owner rejects the location.
      if ((Owner as IMainWindow)?.OnAddNetLocation(
        new NetLocationSetting { Path = NetworkLocation.Text, Notes = Notes.Text }) == true)
      {
        Close();
      }
    }

    private void CancelBtn_Click(object sender, RoutedEventArgs e)
    { 
      Close();
    }

    private void AddNetLocDlg_Loaded(object sender, RoutedEventArgs e)
    {
      // The laid-out size becomes the minimum, and fixing MaxHeight to it blocks vertical growth
      // while width can still increase.
      MinWidth = ActualWidth;
      MinHeight = ActualHeight;
      MaxHeight = ActualHeight;

      var hwnd = new System.Windows.Interop.WindowInteropHelper(sender as Window).Handle;
      int windowStyle = Win32.GetWindowLongA(hwnd, Win32.GWL_STYLE);
      Win32.SetWindowLongA(hwnd, Win32.GWL_STYLE, windowStyle & ~(Win32.WS_MINIMIZEBOX | Win32.WS_MAXIMIZEBOX));
      System.Windows.Interop.HwndSource.FromHwnd(hwnd).AddHook(WndProc);
    }

    private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
      const int HTBORDER = 18;

      // Corners are mapped to the left or right edge, and the top and bottom edges to a plain
      // border, so dragging anywhere resizes only horizontally or not at all.
      if (msg == Win32.WM_NCHITTEST)
      {
        handled = true;
        int wmNcHitTestResult = Win32.DefWindowProcW(hwnd, msg, wParam, lParam).ToInt32();
        switch (wmNcHitTestResult)
        {
        case Win32.HTTOPLEFT:
        case Win32.HTBOTTOMLEFT:
          wmNcHitTestResult = Win32.HTLEFT;
          break;
        case Win32.HTTOPRIGHT:
        case Win32.HTBOTTOMRIGHT:
          wmNcHitTestResult = Win32.HTRIGHT;
          break;
        case Win32.HTTOP:
        case Win32.HTBOTTOM:
          wmNcHitTestResult = HTBORDER;
          break;
        default:
          break;
        }

        return new IntPtr(wmNcHitTestResult);
      }

      // Other messages leave handled false, so WPF processes them normally.
      return IntPtr.Zero;
    }
  }
}
