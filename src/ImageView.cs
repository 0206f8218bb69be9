/*
 * Renders a file's shell thumbnail as the window's content through an IExtractImage2 handler.
 * GetLocation is called before Extract. The handler is replaced through SetFileInfo and released
 * when the window closes. Errors close the window and are logged at Debug level.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using static WinFileSearch.Models.Win32;
using WinFileSearch.Interfaces;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows;

namespace WinFileSearch {
  internal class ImageView : Preview {
    internal IExtractImage2 ImageHandler { get; set; }

    private const int MAX_FILE_PATH_LENGTH = 260;

    internal ImageView(IFile file, string filePath, IExtractImage2 imageHandler) :
        base(file, filePath) {
      InitializeComponent();
      this.ImageHandler = imageHandler;
    }
    internal override void SetFileInfo(IFile file, string filePath, object imageHandler) {
      Marshal.ReleaseComObject(ImageHandler);
      base.SetFileInfo(file, filePath, imageHandler);
      ImageHandler = (IExtractImage2)imageHandler;
    }

    protected override void Window_Loaded(object sender, RoutedEventArgs e) {
      try {
        int priority = 0;
        uint firstColor = 128;
        System.Drawing.Size size = new();
        // The path buffer length passed is MAX_FILE_PATH_LENGTH, and the requested size starts as
        // an empty Size.
        ImageHandler.GetLocation(FilePath, MAX_FILE_PATH_LENGTH, ref priority, ref size, -1, ref firstColor);
        IntPtr bitmapHandle = ImageHandler.Extract();
        // The WPF image is built from the returned GDI bitmap handle. That handle is then freed
        // with DeleteObject, because the BitmapSource no longer needs it.
        Content = new System.Windows.Controls.Image { Source = Imaging.CreateBitmapSourceFromHBitmap(bitmapHandle, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()) };
        DeleteObject(bitmapHandle);
      }
      catch (Exception exception) {
        this.Close();
        App.Current.AddLogEntry(new LogEntry(exception.Message, LogLevel.Debug));
      }
    }

    protected override void Window_Closed(object sender, EventArgs e) {
      try {
        Marshal.ReleaseComObject(ImageHandler);
      }
      catch (Exception exception) {
        App.Current.AddLogEntry(new LogEntry(exception.Message, LogLevel.Debug));
      }
    }
  }
}
