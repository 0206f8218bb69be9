/*
 * A progress window for a device scan that can be cancelled. Both the Cancel button and a normal
 * close ask App.Current.StopDeviceScan, and the window stays open when that returns false.
 * PromptOnClosing is cleared after a successful Cancel, so OnClosing does not ask again. IsClosing
 * is true while a close is under way and is reset when the close is cancelled. When the close goes
 * ahead, WS_DISABLED is cleared from the main window's style.
 */
namespace WinFileSearch
{

    using System;
    using System.Windows;
    using System.Windows.Interop;

    using WinFileSearch.Models;



    /// <summary>
    /// Interaction logic for ScanProcgressDlg.xaml
    /// </summary>
    public partial class ScanProcgressDlg : Window
    {

        public bool IsClosing { get; set; }

        public bool PromptOnClosing { get; set; } = true;



        public ScanProcgressDlg()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;

            int windowStyle = Win32.GetWindowLongA(hwnd, Win32.GWL_STYLE);

            windowStyle &= ~Win32.WS_MAXIMIZEBOX;

			_ = Win32.SetWindowLongA(hwnd, Win32.GWL_STYLE, windowStyle);

			ProgressText.Text = string.Empty;
            // Fixes the height at its loaded value, so the window can only be resized
            // horizontally.
            MinHeight = MaxHeight = ActualHeight;
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            if (App.Current.StopDeviceScan())
            {
                IsClosing = true;
                PromptOnClosing = false;
                Close();
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            IsClosing = true;

            // A scan that will not stop cancels the close.
            if (PromptOnClosing && !App.Current.StopDeviceScan())
            {
                IsClosing = false;
                e.Cancel = true;
                return;
            }

            if (!e.Cancel)
            {
                // Clears WS_DISABLED on the main window, so it takes input again once this window
                // goes.
                IntPtr hwnd = new WindowInteropHelper(Application.Current.MainWindow).Handle;
                var windowStyle = Win32.GetWindowLongA(hwnd, Win32.GWL_STYLE);

                windowStyle &= ~Win32.WS_DISABLED;
                _ = Win32.SetWindowLongA(hwnd, Win32.GWL_STYLE, windowStyle);
            }
            else
				IsClosing = false;
        }
    }
}
