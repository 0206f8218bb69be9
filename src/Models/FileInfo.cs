/*
 * Presents an existing file on disk as an IFile, reading each value from the wrapped
 * System.IO.FileInfo on access and always reporting the file as in use.
 */
using System.IO;
using WinFileSearch.Interfaces;

namespace WinFileSearch.Models
{
	internal class FileInfo : IFile
	{
		private readonly System.IO.FileInfo _SystemFileInfo;

		bool IFile.IsInUse => true;

		string IFile.Name => _SystemFileInfo.Name;

		string IFile.FullName => _SystemFileInfo.FullName;

		System.DateTime IFile.CreationTime => _SystemFileInfo.CreationTime;

		System.DateTime? IFile.LastWriteTime => _SystemFileInfo.LastWriteTime;

		System.DateTime? IFile.LastAccessTime => _SystemFileInfo.LastAccessTime;

		/// <summary>
		/// The signed length is converted to ulong.
		/// </summary>
		ulong IFile.Length => System.Convert.ToUInt64(_SystemFileInfo.Length);

		FileAttributes IFile.Attributes => _SystemFileInfo.Attributes;

		public FileInfo(System.IO.FileInfo fileInfo)
		{
			_SystemFileInfo = fileInfo;
		}
	}
}
