/*
 * Wraps an IFile as an immutable row for a file list. The constructor copies the name, path,
 * parent folder, size and timestamps once and picks a text brush from the file's in-use flag. Ten
 * static comparers give ascending and descending orders on name, creation date, last-modified
 * date, size and folder, and a caller passes one to a sort. In every ascending comparer, null
 * items (and, for the last-modified and folder orders, items with no value) come first. Each
 * descending comparer returns the exact reverse of its ascending partner, so those items come
 * last. Because the properties are init-only, a changed file needs a new item.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using WinFileSearch.Interfaces;

namespace WinFileSearch.ViewModels;

internal class FileListItem
{
	public IFile File
	{
		get;
		init;
	}

	public string Name
	{
		get;
		init;
	}

	public string FullName
	{
		get;
		init;
	}

	public string? Folder
	{
		get;
		init;
	}

	public ulong Size
	{
		get;
		init;
	}

	public DateTime DateCreated
	{
		get;
		init;
	}

	public DateTime? DateLastModified
	{
		get;
		init;
	}

	public System.Windows.Media.Brush TextColor
	{
		get;
		init;
	}

	public FileListItem(IFile file)
	{
		File = file;
		Name = file.Name;
		FullName = file.FullName;
		// Path.GetDirectoryName returns null for a root path, so Folder can be null, and the
		// folder comparers rank such items with null items.
		Folder = Path.GetDirectoryName(file.FullName);
		Size = file.Length;
		DateCreated = file.CreationTime;
		DateLastModified = file.LastWriteTime;
		// A file in use gets the Foreground dependency property's default value. A file not in use
		// is dimmed to DarkGray.
		TextColor = file.IsInUse ? (System.Windows.Media.Brush)Control.ForegroundProperty.DefaultMetadata.DefaultValue : System.Windows.Media.Brushes.DarkGray;
	}

	/// <summary>
	/// The comparers hold no state, so one instance of each serves every sort.
	/// </summary>
	public static readonly IComparer<FileListItem> FileNameAscComparer = new FileNameAscendingComparer();

	public static readonly IComparer<FileListItem> FileNameDescComparer = new FileNameDescendingComparer();

	public static readonly IComparer<FileListItem> DateCreatedAscComparer = new DateCreatedAscendingComparer();

	public static readonly IComparer<FileListItem> DateCreatedDescComparer = new DateCreatedDescendingComparer();

	public static readonly IComparer<FileListItem> LastModifiedDateAscComparer = new LastModifiedDateAscendingComparer();

	public static readonly IComparer<FileListItem> LastModifiedDateDescComparer = new LastModifiedDateDescendingComparer();

	public static readonly IComparer<FileListItem> SizeAscComparer = new SizeAscendingComparer();

	public static readonly IComparer<FileListItem> SizeDescComparer = new SizeDescendingComparer();

	public static readonly IComparer<FileListItem> FolderAscComparer = new FolderAscendingComparer();

	public static readonly IComparer<FileListItem> FolderDescComparer = new FolderDescendingComparer();

	private sealed class FileNameAscendingComparer : IComparer<FileListItem>
	{
		public int Compare(FileListItem? x, FileListItem? y)
		{
			if (x == null && y == null)
			{
				return 0;
			}
			if (x == null)
			{
				// A null x ranks before any item, so nulls lead in ascending order.
				return -1;
			}
			if (y == null)
			{
				return 1;
			}
			// string.CompareTo uses the current culture, so "a.txt" sorts before "B.txt" rather
			// than by raw character codes.
			return x.Name.CompareTo(y.Name);
		}
	}

	private sealed class FileNameDescendingComparer : IComparer<FileListItem>
	{
		public int Compare(FileListItem? x, FileListItem? y)
		{
			if (x == null && y == null)
			{
				return 0;
			}
			// The null checks are swapped relative to the ascending comparer, so a null y ranks x
			// first and nulls end up last.
			if (y == null)
			{
				return -1;
			}
			if (x == null)
			{
				return 1;
			}
			return y.Name.CompareTo(x.Name);
		}
	}

	private sealed class DateCreatedAscendingComparer : IComparer<FileListItem>
	{
		public int Compare(FileListItem? x, FileListItem? y)
		{
			if (x == null && y == null)
			{
				return 0;
			}
			if (x == null)
			{
				return -1;
			}
			if (y == null)
			{
				return 1;
			}
			return x.DateCreated.CompareTo(y.DateCreated);
		}
	}

	private sealed class DateCreatedDescendingComparer : IComparer<FileListItem>
	{
		public int Compare(FileListItem? x, FileListItem? y)
		{
			if (x == null && y == null)
			{
				return 0;
			}
			if (y == null)
			{
				return -1;
			}
			if (x == null)
			{
				return 1;
			}
			return y.DateCreated.CompareTo(x.DateCreated);
		}
	}

	private sealed class LastModifiedDateAscendingComparer : IComparer<FileListItem>
	{
		public int Compare(FileListItem? x, FileListItem? y)
		{
			// `!x?.DateLastModified.HasValue ?? true` is true both for a null item and for an item
			// with no date, so both count as "no date." Two such items compare equal.
			if ((!x?.DateLastModified.HasValue ?? true) && (!y?.DateLastModified.HasValue ?? true))
			{
				return 0;
			}
			// A dateless x sorts before any dated y, so an item with no date precedes one modified
			// at any time.
			if (!x?.DateLastModified.HasValue ?? true)
			{
				return -1;
			}
			if (!y?.DateLastModified.HasValue ?? true)
			{
				return 1;
			}
			// Both values are known to exist here because the three checks above returned for
			// every case with a missing item or date.
			return x.DateLastModified.Value.CompareTo(y.DateLastModified.Value);
		}
	}

	private sealed class LastModifiedDateDescendingComparer : IComparer<FileListItem>
	{
		public int Compare(FileListItem? x, FileListItem? y)
		{
			if ((!x?.DateLastModified.HasValue ?? true) && (!y?.DateLastModified.HasValue ?? true))
			{
				return 0;
			}
			// This mirrors the ascending order: a dateless y puts x first, so dateless items
			// trail.
			if (!y?.DateLastModified.HasValue ?? true)
			{
				return -1;
			}
			if (!x?.DateLastModified.HasValue ?? true)
			{
				return 1;
			}
			return y.DateLastModified.Value.CompareTo(x.DateLastModified.Value);
		}
	}

	private sealed class SizeAscendingComparer : IComparer<FileListItem>
	{
		public int Compare(FileListItem? x, FileListItem? y)
		{
			if (x == null && y == null)
			{
				return 0;
			}
			if (x == null)
			{
				return -1;
			}
			if (y == null)
			{
				return 1;
			}
			return x.Size.CompareTo(y.Size);
		}
	}

	private sealed class SizeDescendingComparer : IComparer<FileListItem>
	{
		public int Compare(FileListItem? x, FileListItem? y)
		{
			if (x == null && y == null)
			{
				return 0;
			}
			if (y == null)
			{
				return -1;
			}
			if (x == null)
			{
				return 1;
			}
			return y.Size.CompareTo(x.Size);
		}
	}

	private sealed class FolderAscendingComparer : IComparer<FileListItem>
	{
		public int Compare(FileListItem? x, FileListItem? y)
		{
			// When both folders are missing (null item or root path), the result is 0. When only x
			// is missing, execution falls through to the next check, which returns -1.
			if (x?.Folder == null)
			{
				if (y?.Folder == null)
				{
					return 0;
				}
			}
			if (x?.Folder == null)
			{
				return -1;
			}
			if (y?.Folder == null)
			{
				return 1;
			}
			// Files in the same folder compare as 0, so their relative order is left to the sort
			// algorithm.
			return x.Folder.CompareTo(y.Folder);
		}
	}

	private sealed class FolderDescendingComparer : IComparer<FileListItem>
	{
		public int Compare(FileListItem? x, FileListItem? y)
		{
			if (x?.Folder == null)
			{
				if (y?.Folder == null)
				{
					return 0;
				}
			}
			if (y?.Folder == null)
			{
				return -1;
			}
			if (x?.Folder == null)
			{
				return 1;
			}
			return y.Folder.CompareTo(x.Folder);
		}
	}
}
