/*
 * Helpers for views. Restoring a deleted file asks for a destination in a save dialog, reopening
 * it until the path lies on none of the source partition's logical drives, then copies the file's
 * data from a partition stream, either synchronously or on a worker task. Two walks up the element
 * tree find the enclosing DataGridRow through the visual tree or detect a DataGridCell through the
 * logical tree. Shell preview and thumbnail handlers are found by looking up a CLSID with
 * AssocQueryString and creating the COM object, and a file's type name comes from SHGetFileInfoW
 * for the dialog filter.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WinFileSearch.Interfaces;
using WinFileSearch.Models;
using WinFileSearch.Properties;
using static WinFileSearch.Models.Win32;

namespace WinFileSearch.ViewModels;

internal static class Utilities
{
    /// <summary>
    /// Returns false with a null path when the dialog is cancelled or the copy throws; copy
    /// failures are shown in an error message box.
    /// </summary>
    public static bool CopyDeletedFile(IDeletedFile deletedFile, [MaybeNullWhen(false)] out string filePath)
    {
        // The extension comes from the deleted file's own name and sets the dialog's default
        // extension and filter.
        string fileExtension = Path.GetExtension(deletedFile.Name);
        filePath = GetTempFilePath(deletedFile, fileExtension);
        if (string.IsNullOrEmpty(filePath))
        {
            return false;
        }

        using var partitionStream = new PartitionStream(deletedFile.Partition);
        // FileMode.Create replaces an existing file, which the dialog's overwrite prompt has
        // already confirmed; FileShare.Read lets others read it during the copy.
        using var fileStream = new FileStream(filePath, FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read);
        using var writer = new StreamWriter(fileStream);
        try
        {
            deletedFile.CopyTo(partitionStream, fileStream);
        }
        catch (Exception ex)
        {
            App.Current.ShowMessageBox(string.Format(Resources.FailedToCopyFile, deletedFile.FullName) + "\r\n" + ex.Message, Resources.WindowsErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            filePath = null;
            return false;
        }

        return true;
    }

    /// <summary>
    /// The caller supplies the extension; the copy runs on a worker task, and the result is the
    /// chosen path, or an empty string on cancel or failure.
    /// </summary>
    public static async Task<string> CopyDeletedFileAsync(IDeletedFile deletedFile, string fileExtension)
    {
        string filePath = GetTempFilePath(deletedFile, fileExtension);
        if (string.IsNullOrEmpty(filePath))
        {
            return string.Empty;
        }

        try
        {
            await Task.Run(
                () =>
                {
                    using var partitionStream = new PartitionStream(deletedFile.Partition);
                    using var fileStream = new FileStream(filePath, FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read);
                    using var writer = new StreamWriter(fileStream);
                    {
                        deletedFile.CopyTo(partitionStream, fileStream);
                    }
                });
            return filePath;
        }
        catch (Exception ex)
        {
            App.Current.ShowMessageBox(string.Format(Resources.FailedToCopyFile, deletedFile.FullName) + "\r\n" + ex.Message, Resources.WindowsErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        return string.Empty;
    }

    /// <summary>
    /// Climbs the visual tree from the event source until it reaches a DataGridRow; a parent that
    /// is not a FrameworkElement ends the search with false.
    /// </summary>
    public static bool GetMouseEventRow(object source, [MaybeNullWhen(false)] out DataGridRow dataGridRow)
    {
        if (source is DataGridRow row)
        {
            dataGridRow = row;
            return true;
        }
        else if (source is FrameworkElement element)
        {
            var parent = VisualTreeHelper.GetParent(element);
            if (parent != null)
            {
                return GetMouseEventRow(parent, out dataGridRow);
            }
        }

        dataGridRow = null;
        return false;
    }

    /// <summary>
    /// Each step returns null on failure: no registered CLSID, no type for it, or an instance that
    /// does not implement IExtractImage2.
    /// </summary>
    public static IExtractImage2? GetExtractImage2Handler(string fileExtension)
    {
        if (!TryGetExtractImage2HandlerClsidForFileType(fileExtension, out var clsid))
        {
            return null;
        }

        var type = Type.GetTypeFromCLSID(clsid);
        if (type == null)
        {
            return null;
        }

        object? obj = Activator.CreateInstance(type);
        if (obj != null)
        {
            return obj as IExtractImage2;
        }
        return null;
    }

    public static IPreviewHandler? GetPreviewHandler(string fileExtension)
    {
        if (!TryGetPreviewHandlerClsidForFileType(fileExtension, out var clsid))
        {
            return null;
        }

        var type = Type.GetTypeFromCLSID(clsid);
        if (type == null)
        {
            return null;
        }

        object? obj = Activator.CreateInstance(type);
        if (obj != null)
        {
            return obj as IPreviewHandler;
        }
        return null;
    }

    /// <summary>
    /// Unlike GetMouseEventRow, this follows the logical Parent chain and stops at the first parent
    /// that is not a FrameworkElement.
    /// </summary>
    public static bool IsInDataGridCell(this FrameworkElement element)
    {
        if (element is DataGridCell)
        {
            return true;
        }

        if (element.Parent != null)
        {
            if (element.Parent is FrameworkElement parent)
            {
                return parent.IsInDataGridCell();
            }
        }

        return false;
    }

    /// <summary>
    /// SaveFileDialogを開いて、保存先のファイルパスを取得します。
    /// </summary>
    private static string GetTempFilePath(IDeletedFile deletedFile, string fileExtension)
    {
        // With no extension the filter is null; otherwise it is the type name plus "|*" and the
        // extension, so a type name T and ".txt" give "T|*.txt".
        var saveFileDlg = new SaveFileDialog
        {
            DefaultExt = fileExtension,
            OverwritePrompt = true,
            Title = Resources.SaveDeletedFileDlgTitle,
            FileName = Path.GetFileName(deletedFile.Name),
            CheckPathExists = true,
            AddExtension = true,
            Filter = string.IsNullOrEmpty(fileExtension) ? null : GetFileType(deletedFile.Name) + "|*" + fileExtension,
            RestoreDirectory = true,
        };
        // The dialog reopens each time the chosen path is refused; cancelling returns an empty
        // string.
        while (saveFileDlg.ShowDialog(Application.Current.MainWindow) == true)
        {
            if (CheckIfDestinationFolderIsAllowed(deletedFile, saveFileDlg.FileName))
            {
                return saveFileDlg.FileName;
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Gets the preview handler for the specified file type.
    /// </summary>
    private static bool TryGetPreviewHandlerClsidForFileType(string fileExtension, out Guid clsid)
    {
        // The buffer holds 1024 characters and length is passed by reference; a non-zero result
        // from AssocQueryString means no handler was found.
        uint length = 1024;
        var keyBuffer = new StringBuilder((int)length);
        if (AssocQueryString(AssocFlag.ASSOCF_INIT_DEFAULTTOSTAR, AssocStr.ASSOCSTR_SHELLEXTENSION, fileExtension, "{8895b1c6-b41f-4c1c-a562-0d564250836f}", keyBuffer, ref length) != 0)
        {
            // No preview handler.
            clsid = default;
            return false;
        }

        // The registered value counts only if it parses as a GUID.
        return Guid.TryParse(keyBuffer.ToString(), out clsid);
    }

    private static bool TryGetExtractImage2HandlerClsidForFileType(string fileExtension, out Guid clsid)
    {
        uint length = 1024;
        var keyBuffer = new StringBuilder((int)length);
        if (AssocQueryString(AssocFlag.ASSOCF_INIT_DEFAULTTOSTAR, AssocStr.ASSOCSTR_SHELLEXTENSION, fileExtension, "{953bb1ee-93b4-11d1-98a3-00c04fb687da}", keyBuffer, ref length) != 0)
        {
            // No thumbnail handler.
            clsid = default;
            return false;
        }

        return Guid.TryParse(keyBuffer.ToString(), out clsid);
    }

    /// <summary>
    /// 保存先が別のパーティションになっているかどうかを確認します。
    /// </summary>
    private static bool CheckIfDestinationFolderIsAllowed(IDeletedFile deletedFile, string destinationPath)
    {
        // A path that starts with any named drive of the source partition is refused, ignoring
        // case, so drive "D:\" refuses "d:\out\a.txt" with a warning.
        if (deletedFile.Partition.LogicalDrives.FirstOrDefault(d => !string.IsNullOrEmpty(d.Name) && destinationPath.StartsWith(d.Name, StringComparison.OrdinalIgnoreCase)) is LogicalDriveInfo drive)
        {
            App.Current.ShowMessageBox(string.Format(Resources.SaveDeletedFileTargetMustBeDifferent, drive.Name), Resources.SaveDeletedFile, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        return true;
    }

    /// <summary>
    /// 拡張子からファイルの種類を取得する場合は、グローバルに登録されている拡張子だけ、ファイルの種類を取得できます。
    /// UserChoiceなどに登録されている場合は、取得できません。
    /// </summary>
    private static string GetFileType(string fileName)
    {
        // Fills an unmanaged SHFILEINFO buffer; SHGFI_USEFILEATTRIBUTES lets the lookup work from
        // the name alone without a file on disk.
        var shfi = new SHFILEINFO();
        int shfiSize = Marshal.SizeOf(shfi);
        IntPtr shfiPointer = IntPtr.Zero;

        try
        {
            shfiPointer = Marshal.AllocHGlobal(shfiSize);
            // The zeroed structure is copied into the buffer before the call so that
            // SHGetFileInfoW starts from cleared memory.
            Marshal.StructureToPtr(shfi, shfiPointer, false);

            // 128: FILE_ATTRIBUTE_NORMAL
            if (SHGetFileInfoW(fileName, 128, shfiPointer, Convert.ToUInt32(shfiSize), SHGFI_TYPENAME | SHGFI_USEFILEATTRIBUTES) == IntPtr.Zero)
            {
                return string.Empty;
            }

            // The type name is read back from the buffer; a zero return, a failed read or any
            // exception gives an empty string, and the buffer is freed in finally.
            if (Marshal.PtrToStructure(shfiPointer, typeof(SHFILEINFO)) is not SHFILEINFO info)
            {
                return string.Empty;
            }
            return info.szTypeName;
        }
        catch
        {
            return string.Empty;
        }
        finally
        {
            if (shfiPointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(shfiPointer);
            }
        }
    }
}
