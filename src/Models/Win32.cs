/*
 * Gathers the Win32 constants, enums, structures and P/Invoke signatures the program calls. These
 * cover raw device access through CreateFileW, DeviceIoControl, SetFilePointerEx and ReadFile,
 * plus window styles and hit-testing, file type and association queries, and known folder lookup.
 * It also declares the shell COM interfaces for preview handlers and thumbnail extraction.
 * InteropServicesStream wraps a FileStream as a COM IStream so a handler initialized through
 * IInitializeWithStream can read a file. Most members are thin declarations, so callers must
 * follow the native rules themselves for buffer sizes, handle lifetime and HRESULT checks.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace WinFileSearch.Models
{
	/// <summary>
	/// The Windows calls, constants, structures and shell COM interfaces that the program uses
	/// (kernel32, user32, gdi32, shell32, shlwapi).
	/// </summary>
	internal static class Win32
	{
		/// <summary>
		/// Raw values for CreateFileW and DeviceIoControl; the typed enums below repeat some of
		/// them.
		/// </summary>
		public const uint GENERIC_READ = 0x80000000;
		public const uint FILE_SHARE_READ = 0x00000001;
		public const uint FILE_SHARE_WRITE = 0x00000002;
		public const uint FILE_SHARE_DELETE = 0x00000004;
		public const uint OPEN_EXISTING = 3;
		public const uint FILE_FLAG_NO_BUFFERING = 0x20000000;
		public const uint FSCTL_LOCK_VOLUME = 0x00090018;
		public const uint FSCTL_UNLOCK_VOLUME = 0x0009001C;
		public const uint IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS = 0x00560000;
		public const uint SHGFI_TYPENAME = 0x00000400;
		public const uint SHGFI_USEFILEATTRIBUTES = 0x00000010;

		/// <summary>
		/// The Win32 error returned when an output buffer, such as VOLUME_DISK_EXTENTS, is too
		/// small for every result.
		/// </summary>
		public const int ERROR_MORE_DATA = 234;
		public const int GWL_STYLE = -16;
		/// <summary>
		/// Hit-test codes a window procedure can return for WM_NCHITTEST to mark a point as a
		/// resize edge or corner.
		/// </summary>
		public const int WM_NCHITTEST = 0x0084;
		public const int HTLEFT = 10;
		public const int HTRIGHT = 11;
		public const int HTTOP = 12;
		public const int HTTOPLEFT = 13;
		public const int HTTOPRIGHT = 14;
		public const int HTBOTTOM = 15;
		public const int HTBOTTOMLEFT = 16;
		public const int HTBOTTOMRIGHT = 17;
		/// <summary>
		/// Style bits that are read and written with GetWindowLongA and SetWindowLongA using
		/// GWL_STYLE.
		/// </summary>
		public const int WS_MAXIMIZEBOX = 0x00010000;
		public const int WS_MINIMIZEBOX = 0x00020000;
		public const int WS_DISABLED = 0x08000000;

		[Flags]
		public enum FileAccess : uint
		{
			GENERIC_READ = 0x80000000,
		}

		[Flags]
		public enum FileShare : uint
		{
			FILE_SHARE_READ = 0x00000001,
			FILE_SHARE_WRITE = 0x00000002,
			FILE_SHARE_DELETE = 0x00000004,
		}

		public enum CreationDisposition : uint
		{
			OPEN_EXISTING = 3,
		}

		[Flags]
		public enum FlagsAndAttributes : uint
		{
			FILE_ATTRIBUTE_DEVICE = 0x00000040,
			FILE_FLAG_NO_BUFFERING = 0x20000000,
		}

		/// <summary>
		/// Only Downloads is mapped to a folder id in GetKnownFolderPath.
		/// </summary>
		public enum KnownFolder
		{
			Downloads,
		}

		[Flags]
		public enum AssocFlag : uint
		{
			ASSOCF_INIT_DEFAULTTOSTAR = 0x00000004,
		}

		public enum AssocStr
		{
			ASSOCSTR_SHELLEXTENSION = 16,
		}

		/// <summary>
		/// Sequential layout pads the uint to 8 bytes before the first long, matching the native
		/// 24-byte structure.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct DISK_EXTENT
		{
			public uint DiskNumber;
			public long StartingOffset;
			public long ExtentLength;
		}

		/// <summary>
		/// Holds the first extent only; a volume on several disks answers ERROR_MORE_DATA.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class VOLUME_DISK_EXTENTS
		{
			/// <summary>
			/// Set by the driver; a value above 1 means further extents did not fit.
			/// </summary>
			public uint NumberOfDiskExtents;
			public DISK_EXTENT Extents;
		}

		/// <summary>
		/// The fixed lengths of 260 and 80 characters and the Unicode character set must match
		/// SHGetFileInfoW's native structure. cbFileInfo must be Marshal.SizeOf of this structure.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct SHFILEINFO
		{
			public IntPtr hIcon;
			public int iIcon;
			public uint dwAttributes;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public string szDisplayName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
			public string szTypeName;
		}

		/// <summary>
		/// The handle is returned as a raw IntPtr, so the caller must check it against
		/// INVALID_HANDLE_VALUE (-1) and close it. SetLastError makes Marshal.GetLastWin32Error
		/// meaningful after a failure.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		public static extern IntPtr CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes,
			uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

		/// <summary>
		/// A nonzero return means success; lpBytesReturned gives how much of the output buffer was
		/// filled.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern uint DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, IntPtr lpInBuffer, uint nInBufferSize,
			IntPtr lpOutBuffer, int nOutBufferSize, ref uint lpBytesReturned, IntPtr lpOverlapped);

		/// <summary>
		/// The move method is 0 for the start, 1 for the current position and 2 for the end.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool SetFilePointerEx(SafeFileHandle hFile, long liDistanceToMove, out long lpNewFilePointer, uint dwMoveMethod);

		/// <summary>
		/// Windows requires sector-aligned sizes and offsets when the handle was opened with
		/// FILE_FLAG_NO_BUFFERING.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool ReadFile(IntPtr hFile, byte[] lpBuffer, int nNumberOfBytesToRead, ref int lpNumberOfBytesRead, IntPtr lpOverlapped);

		/// <summary>
		/// These are the ANSI 32-bit variants, so values are passed as int; style bits fit in that
		/// range.
		/// </summary>
		[DllImport("user32.dll")]
		public static extern int GetWindowLongA(IntPtr hWnd, int nIndex);

		[DllImport("user32.dll")]
		public static extern int SetWindowLongA(IntPtr hWnd, int nIndex, int dwNewLong);

		[DllImport("user32.dll")]
		public static extern IntPtr DefWindowProcW(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

		/// <summary>
		/// Queues the message and returns at once, unlike SendMessage.
		/// </summary>
		[DllImport("user32.dll")]
		public static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

		/// <summary>
		/// Frees a GDI object, such as the bitmap handle returned by IExtractImage2.Extract.
		/// </summary>
		[DllImport("gdi32.dll")]
		public static extern bool DeleteObject(IntPtr hObject);

		/// <summary>
		/// pcchOut is the buffer size in characters on input. The return value is an HRESULT, where
		/// 0 means success.
		/// </summary>
		[DllImport("shlwapi.dll", CharSet = CharSet.Unicode, EntryPoint = "AssocQueryStringW")]
		public static extern int AssocQueryString(AssocFlag flags, AssocStr str, string pszAssoc, string pszExtra, StringBuilder pszOut, ref uint pcchOut);

		/// <summary>
		/// psfi is an IntPtr, so the caller must allocate unmanaged memory for SHFILEINFO and read
		/// it back with Marshal.
		/// </summary>
		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		public static extern IntPtr SHGetFileInfoW(string pszPath, uint dwFileAttributes, IntPtr psfi, uint cbFileInfo, uint uFlags);

		/// <summary>
		/// The marshaler converts the returned string and frees its native buffer with
		/// CoTaskMemFree.
		/// </summary>
		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out string pszPath);

		/// <summary>
		/// Returns an empty string when the folder cannot be found.
		/// </summary>
		public static string GetKnownFolderPath(KnownFolder knownFolder)
		{
			// Any value other than Downloads throws ArgumentOutOfRangeException before the shell
			// is called.
			Guid folderId = knownFolder switch
			{
				KnownFolder.Downloads => new Guid("374DE290-123F-4565-9164-39C4925E467B"),
				_ => throw new ArgumentOutOfRangeException(nameof(knownFolder)),
			};
			// A nonzero HRESULT from the shell gives an empty string.
			return SHGetKnownFolderPath(folderId, 0, IntPtr.Zero, out string path) == 0 ? path : string.Empty;
		}

		/// <summary>
		/// Method order must match the native vtable. Without PreserveSig, a failing HRESULT throws
		/// COMException; TranslateAccelerator returns it as a uint instead.
		/// </summary>
		[ComImport]
		[Guid("8895b1c6-b41f-4c1c-a562-0d564250836f")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface IPreviewHandler
		{
			void SetWindow(IntPtr hwnd, ref System.Drawing.Rectangle rect);
			void SetRect(ref System.Drawing.Rectangle rect);
			void DoPreview();
			void Unload();
			void SetFocus();
			void QueryFocus(out IntPtr phwnd);
			[PreserveSig]
			uint TranslateAccelerator(IntPtr pmsg);
		}

		/// <summary>
		/// Declares the IExtractImage methods followed by GetDateStamp; their order must match the
		/// native interface.
		/// </summary>
		[ComImport]
		[Guid("953bb1ee-93b4-11d1-98a3-00c04fb687da")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface IExtractImage2
		{
			void GetLocation([MarshalAs(UnmanagedType.LPWStr)] string pszPathBuffer, int cch, ref int pdwPriority, ref System.Drawing.Size prgSize,
				int dwRecClrDepth, ref uint pdwFlags);
			IntPtr Extract();
			void GetDateStamp(out System.Runtime.InteropServices.ComTypes.FILETIME pDateStamp);
		}

		/// <summary>
		/// Lets a shell handler be given a file path before use.
		/// </summary>
		[ComImport]
		[Guid("b7d14566-0509-4cce-a71f-0a554233bd9b")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface IInitializeWithFile
		{
			void Initialize([MarshalAs(UnmanagedType.LPWStr)] string pszFilePath, uint grfMode);
		}

		/// <summary>
		/// Lets a shell handler be given a stream, such as InteropServicesStream, before use.
		/// </summary>
		[ComImport]
		[Guid("b824b49d-22ac-4161-ac8a-9916e8fa3f7f")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface IInitializeWithStream
		{
			void Initialize(IStream pstream, uint grfMode);
		}

		/// <summary>
		/// A COM IStream over a FileStream, for handlers that read a file through a stream.
		/// </summary>
		public class InteropServicesStream : IStream
		{
			/// <summary>
			/// The FileStream is not disposed here; whoever passed it in keeps ownership.
			/// </summary>
			private readonly FileStream _Stream;

			public InteropServicesStream(FileStream stream)
			{
				_Stream = stream;
			}

			/// <summary>
			/// Fills pv from index 0 and writes the byte count only when the caller supplied a
			/// pointer.
			/// </summary>
			public void Read(byte[] pv, int cb, IntPtr pcbRead)
			{
				int read = _Stream.Read(pv, 0, cb);
				if (pcbRead != IntPtr.Zero)
				{
					Marshal.WriteInt32(pcbRead, read);
				}
			}

			/// <summary>
			/// Reports cb as written, because FileStream.Write either writes everything or throws.
			/// </summary>
			public void Write(byte[] pv, int cb, IntPtr pcbWritten)
			{
				_Stream.Write(pv, 0, cb);
				if (pcbWritten != IntPtr.Zero)
				{
					Marshal.WriteInt32(pcbWritten, cb);
				}
			}

			/// <summary>
			/// STREAM_SEEK_SET, CUR and END are 0, 1 and 2, the same values as SeekOrigin Begin,
			/// Current and End, so the cast keeps the meaning.
			/// </summary>
			public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
			{
				long position = _Stream.Seek(dlibMove, (SeekOrigin)dwOrigin);
				if (plibNewPosition != IntPtr.Zero)
				{
					Marshal.WriteInt64(plibNewPosition, position);
				}
			}

			public void SetSize(long libNewSize)
			{
				_Stream.SetLength(libNewSize);
			}

			/// <summary>
			/// Reads up to cb bytes in a single call and reports the count actually read as both
			/// read and written. For example, cb 4096 with 1000 bytes left reports 1000 twice.
			/// </summary>
			public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
			{
				var buffer = new byte[cb];
				int read = _Stream.Read(buffer, 0, (int)cb);
				pstm.Write(buffer, read, IntPtr.Zero);
				if (pcbRead != IntPtr.Zero)
				{
					Marshal.WriteInt64(pcbRead, read);
				}
				if (pcbWritten != IntPtr.Zero)
				{
					Marshal.WriteInt64(pcbWritten, read);
				}
			}

			public void Commit(int grfCommitFlags)
			{
				_Stream.Flush();
			}

			/// <summary>
			/// Revert and region locking are not supported and throw.
			/// </summary>
			public void Revert()
			{
				throw new NotSupportedException();
			}

			public void LockRegion(long libOffset, long cb, int dwLockType)
			{
				throw new NotSupportedException();
			}

			public void UnlockRegion(long libOffset, long cb, int dwLockType)
			{
				throw new NotSupportedException();
			}

			/// <summary>
			/// Only the type, size and mode are filled in; the name stays null and the times stay
			/// zero.
			/// </summary>
			public void Stat(out STATSTG pstatstg, int grfStatFlag)
			{
				pstatstg = new STATSTG
				{
					type = 2, // STGTY_STREAM
					cbSize = _Stream.Length,
					grfMode = 0, // STGM_READ
				};
			}

			public void Clone(out IStream ppstm)
			{
				throw new NotSupportedException();
			}
		}
	}
}
