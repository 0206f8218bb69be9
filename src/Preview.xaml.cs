/*
 * Defines a file preview window whose title shows the previewed path, cut down to its last 50
 * characters when longer. The file and path can be replaced later through SetFileInfo, which
 * subclasses may override along with the empty Loaded and Closed handlers. Closing and showing can
 * be requested by posting two custom window messages to the window's own handle. A hook added once
 * the handle exists turns those messages into Close and Show calls.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Interop;

using WinFileSearch.Interfaces;
using WinFileSearch.Models;

namespace WinFileSearch
{
    /// <summary>
    /// Interaction logic for Preview.xaml
    /// </summary>
    public partial class Preview : Window
    {
        #region Fields
        private const int MAX_FILE_TITLE_LENGTH = 50;
        private const int WM_CLOSE_CHILD_WINDOW = 0x8001;
        private const int WM_SHOW_CHILD_WINDOW = 0x8002;
        #endregion

        #region Protected Fields
        protected FileStream _FileStream;
        #endregion

        #region Properties
        internal IFile File { get; set; }
        public string FilePath { get; set; }
        #endregion

        #region Constructor
        internal Preview(IFile file, string filePath)
        {
            InitializeComponent();
            File = file;
            FilePath = filePath;

            // For a 60-character path, Substring(10, 50) keeps characters 10 to 59, so the title
            // gets an ellipsis plus the final 50; a path of exactly 50 characters is shown whole,
            // and a null path throws here.
            if (filePath.Length > MAX_FILE_TITLE_LENGTH)
            {
                Title = $"{Properties.Resources.Preview_Title} \"…{filePath.Substring(filePath.Length - MAX_FILE_TITLE_LENGTH, MAX_FILE_TITLE_LENGTH)}\"";
            }
            else
            {
                Title = $"{Properties.Resources.Preview_Title} \"{filePath}\"";
            }
        }
        #endregion

        #region Functions
        /// <summary>
        /// The handler argument is not used here; the title follows the same truncation rule as the
        /// constructor.
        /// </summary>
        internal virtual void SetFileInfo(IFile file, string filePath, object handler)
        {
            File = file;
            FilePath = filePath;

            if (filePath.Length > MAX_FILE_TITLE_LENGTH)
            {
                Title = $"{Properties.Resources.Preview_Title} \"…{filePath.Substring(filePath.Length - MAX_FILE_TITLE_LENGTH, MAX_FILE_TITLE_LENGTH)}\"";
            }
            else
            {
                Title = $"{Properties.Resources.Preview_Title} \"{filePath}\"";
            }
        }

        /// <summary>
        /// The hook can only be added once the window handle exists, which is first guaranteed
        /// here; without it the posted messages would never become Close or Show.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            source.AddHook(WndProc);
        }

        protected virtual void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        protected virtual void Window_Closed(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Only the two custom messages are marked handled; all others fall through to normal
        /// window processing.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case WM_CLOSE_CHILD_WINDOW:
                    Close();
                    handled = true;
                    break;
                case WM_SHOW_CHILD_WINDOW:
                    Show();
                    handled = true;
                    break;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// If the window has no handle yet, nothing is posted and it stays open; if reading the
        /// handle or posting throws, the window is closed directly instead.
        /// </summary>
        public void PostClosingMessage()
        {
            try
            {
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd != IntPtr.Zero)
                {
                    Win32.PostMessage(hwnd, WM_CLOSE_CHILD_WINDOW, IntPtr.Zero, IntPtr.Zero);
                }
            }
            catch (Exception)
            {
                Close();
            }
        }

        public void PostShowMessage()
        {
            // A window never shown gets its handle, and with it the hook, here, so the message
            // reaches WndProc.
            IntPtr hwnd = new WindowInteropHelper(this).EnsureHandle();
            Win32.PostMessage(hwnd, WM_SHOW_CHILD_WINDOW, IntPtr.Zero, IntPtr.Zero);
        }
        #endregion
    }
}
