/*
 * Shows a file in a WPF window through a shell preview handler COM object. On load, the handler is
 * given either the file path or a read stream over the file. It then gets this window's handle and
 * size in device pixels, and DoPreview is called. SetFileInfo swaps in a new handler, and closing
 * the window releases the current one. Any failure closes the window and is logged at Debug level.
 */
using System.Media;
using System.Windows;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using static WinFileSearch.Models.Win32;
using WinFileSearch.Interfaces;

namespace WinFileSearch {
  internal class FilePreview : Preview {
    internal IPreviewHandler PreviewHandler { get; set; }

    internal FilePreview(IFile file, string filePath, IPreviewHandler previewHandler) :
        base(file, filePath) {
      InitializeComponent();
      this.PreviewHandler = previewHandler;
    }

    internal override void SetFileInfo(IFile file, string filePath, object previewHandler) {
      // The previous handler is released first, because the property is overwritten a few lines
      // later and its reference would otherwise be lost.
      Marshal.ReleaseComObject(PreviewHandler);
      base.SetFileInfo(file, filePath, previewHandler);
      PreviewHandler = (IPreviewHandler)previewHandler;
    }

    protected override void Window_Loaded(object sender, RoutedEventArgs e) {
      try {
        var file = PreviewHandler as IInitializeWithFile;
        if (file != null) {
          file.Initialize(FilePath, 0);
        }
        else {
          var stream = PreviewHandler as IInitializeWithStream;
          if (stream != null) {
            try {
              // The stream is opened with FileShare.ReadWrite so that other programs can keep the
              // file open. It is kept in a field because the handler reads it after this method
              // returns.
              _FileStream = System.IO.File.Open(FilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
              stream.Initialize(new InteropServicesStream(_FileStream), 0);
            }
            catch {
              // The outer handler closes the window and logs the error.
              throw;
            }
          }
        }
        PresentationSource source = PresentationSource.FromVisual(this);
        // ActualWidth and ActualHeight are device-independent units. The transform scales them to
        // physical pixels; at 150% scaling, a 400×300 window gives a 600×450 rectangle.
        var extent = new Vector(this.ActualWidth, this.ActualHeight);
        Vector deviceExtent = source!.CompositionTarget!.TransformToDevice.Transform(extent);
        var clientRect = new System.Drawing.Rectangle(0, 0, Convert.ToInt32(deviceExtent.X), Convert.ToInt32(deviceExtent.Y));
        PreviewHandler.SetWindow(new System.Windows.Interop.WindowInteropHelper(this).Handle, ref clientRect);
        PreviewHandler.DoPreview();
      }
      catch (Exception exception) {
        this.Close();
        App.Current.AddLogEntry(new LogEntry(exception.Message, LogLevel.Debug));
      }
    }

    protected override void Window_Closed(object sender, EventArgs e) {
      try {
        Marshal.ReleaseComObject(PreviewHandler);
      }
      catch (Exception exception) {
        App.Current.AddLogEntry(new LogEntry(exception.Message, LogLevel.Debug));
      }
    }
  }
}
