/*
 * A dialog that creates a subfolder, named by the user, inside the folder given in
 * SelectedFolderPath. The Add button pushes the typed name into NewFolderName and stops if
 * validation reports an error. Otherwise it creates the directory, and on success it sets
 * DialogResult to true and closes. Any exception is shown in a message box, and the dialog stays
 * open so the name can be changed. When the window loads it passes the parent path to the
 * validation rules, fixes the height, drops the minimize and maximize boxes, and hooks the window
 * procedure so the window can only be resized sideways.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

using WinFileSearch.Models;
using WinFileSearch.ViewModels;

namespace WinFileSearch
{

    /// <summary>
    /// Interaction logic for MakeNewFolderDlg.xaml
    /// </summary>
    public partial class MakeNewFolderDlg : Window
    {
        public static readonly DependencyProperty NewFolderNameProperty = DependencyProperty.Register("NewFolderName", typeof(string), typeof(MakeNewFolderDlg), new UIPropertyMetadata(""));

        /// <summary>
        /// Registered under the name "SelectedFolderPath". It must be set before Loaded, because
        /// the value is copied into the validation rules only then.
        /// </summary>
        public static readonly DependencyProperty SelectedFolderProperty = DependencyProperty.Register("SelectedFolderPath", typeof(string), typeof(MakeNewFolderDlg), new UIPropertyMetadata(""));

        /// <summary>
        /// Hit-test code returned for WM_NCHITTEST. WndProc remaps the top/bottom codes to it, and
        /// the corner codes to Win32.HTLEFT and Win32.HTRIGHT, so the height cannot be dragged.
        /// </summary>
        private const int HTBORDER = 18;

        public string NewFolderName
        {
            get { return (string)GetValue(NewFolderNameProperty); }
            set { SetValue(NewFolderNameProperty, value); }
        }

        public string SelectedFolderPath
        {
            get { return (string)GetValue(SelectedFolderProperty); }
            set { SetValue(SelectedFolderProperty, value); }
        }

        public MakeNewFolderDlg()
        {
            NewFolderName = string.Empty;
            InitializeComponent();
        }

        private void AddBtn_Click(object sender, RoutedEventArgs e)
        {
            // Forces the text box value into NewFolderName now, so the validation check and the
            // path below use the text as typed instead of waiting for the binding's own update
            // trigger.
            NewFolder.GetBindingExpression(TextBox.TextProperty).UpdateSource();

            if (Validation.GetHasError(NewFolder))
            {
                return;
            }

            try
            {
                // CreateDirectory also creates missing parent folders and succeeds if the folder
                // already exists. For example, "C:\Data" and "Logs" give "C:\Data\Logs".
                Directory.CreateDirectory(Path.Combine(SelectedFolderPath, NewFolderName));
            }
            catch (Exception exp)
            {
                MessageBox.Show(exp.Message, Properties.Resources.MakeNewFolderDlg_Title, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Tells a ShowDialog caller that a folder was created; the Cancel button leaves
            // DialogResult unset.
            DialogResult = true;
            Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MakeNewFolderDlg_Loaded(object sender, RoutedEventArgs e)
        {
            // The rules get the parent path once, before any input is checked; a later change to
            // SelectedFolderPath is not passed on.
            NewFolderValidationRules.ParentFolderName = SelectedFolderPath;
            NewFolder.Focus();
            // The loaded size becomes the minimum and the loaded height also the maximum, so only
            // the width can grow.
            MinWidth = this.ActualWidth;
            MinHeight = this.ActualHeight;
            MaxHeight = this.ActualHeight;
            IntPtr hwnd = new WindowInteropHelper((Window)sender).Handle;
            int windowStyle = Win32.GetWindowLongA(hwnd, Win32.GWL_STYLE);
            windowStyle &= ~(Win32.WS_MAXIMIZEBOX | Win32.WS_MINIMIZEBOX);
            Win32.SetWindowLongA(hwnd, Win32.GWL_STYLE, windowStyle);
            // The handle exists by Loaded, so the hook can be attached here.
            HwndSource.FromHwnd(hwnd).AddHook(new HwndSourceHook(WndProc));
        }

        /// <summary>
        /// Asks the default window procedure for the hit code, then remaps it so corners resize
        /// only horizontally and the top and bottom edges give no resize. For example, a cursor at
        /// the bottom-right corner gets HTBOTTOMRIGHT, which becomes HTRIGHT, so dragging changes
        /// only the width. Other messages stay unhandled.
        /// </summary>
        static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == Win32.WM_NCHITTEST)
            {
                handled = true;
                int hit = Win32.DefWindowProcW(hwnd, msg, wParam, lParam).ToInt32();

                switch (hit)
                {
                    case Win32.HTTOPLEFT:
                    case Win32.HTBOTTOMLEFT:
                        hit = Win32.HTLEFT;
                        break;
                    case Win32.HTTOPRIGHT:
                    case Win32.HTBOTTOMRIGHT:
                        hit = Win32.HTRIGHT;
                        break;
                    case Win32.HTTOP:
                    case Win32.HTBOTTOM:
                        hit = HTBORDER;
                        break;
                    // Left and right edges, and any code not listed, pass through unchanged.
                    case Win32.HTLEFT:
                    case Win32.HTRIGHT:
                        break;
                }

                return new IntPtr(hit);
            }

            return IntPtr.Zero;
        }
    }
}
