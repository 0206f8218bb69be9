/*
 * Adapts a System.IO.DirectoryInfo to the IDirectory interface for directories read through the
 * ordinary file system API. Subdirectories are wrapped once and cached; each child shares this
 * object's Root and takes this object as its Parent. Files are listed afresh on every call. The
 * pattern-based overloads accept only "*" with TopDirectoryOnly. HasContents builds on the two
 * listing methods and caches its answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using WinFileSearch.Interfaces;
using WinFileSearch.NTFS;

namespace WinFileSearch.Models
{
   class DirectoryInfo : IDirectory
   {
      private readonly System.IO.DirectoryInfo _SystemDirectoryInfo;

      bool IDirectory.IsInUse => true;

      /// <summary>
      /// Null until HasContents first runs; after that it holds the cached answer, including false
      /// after a failure.
      /// </summary>
      protected bool? _HasContents;
      /// <summary>
      /// Filled on the first GetDirectories call and never refreshed, so later changes on disk are
      /// not picked up.
      /// </summary>
      protected List<IDirectory> _SubDirectories;

      System.IO.FileAttributes IDirectory.Attributes => _SystemDirectoryInfo.Attributes;
      string IDirectory.FullName => _SystemDirectoryInfo.FullName;
      string IDirectory.Name => _SystemDirectoryInfo.Name;
      public IDirectory Parent { get; private set; }

      public IDirectory Root { get; private set; }

      DateTime IDirectory.CreationTime => _SystemDirectoryInfo.CreationTime;

      DateTime? IDirectory.LastWriteTime => _SystemDirectoryInfo.LastWriteTime;

      DateTime? IDirectory.LastAccessTime => _SystemDirectoryInfo.LastAccessTime;
      public IDirectory.AddContentsEventHandler OnContentAdded { get; set; }
      public DirectoryInfo(string directoryPath, IDirectory root, IDirectory parent)
      {
         _SystemDirectoryInfo = new System.IO.DirectoryInfo(directoryPath);
         // The ! only silences the nullable warning; a null root is stored unchanged.
         Root = root!;
         Parent = parent;
      }
      public DirectoryInfo(System.IO.DirectoryInfo directoryInfo, IDirectory root, IDirectory parent)
      {
         _SystemDirectoryInfo = directoryInfo;
         Root = root!;
         Parent = parent;
      }

      public UInt64? ReferenceNumber { get; set; }
      public DirectoryEntry DirectoryEntry { get; set; }

      /// <summary>
      /// Enumeration exceptions from System.IO, such as for a missing or inaccessible directory,
      /// propagate and leave the cache null, so the next call tries again.
      /// </summary>
      public IReadOnlyList<IDirectory> GetDirectories()
      {
         if (_SubDirectories == null)
         {
            var systemSubdirectories = _SystemDirectoryInfo.GetDirectories();
            _SubDirectories = systemSubdirectories.Select((d) => (IDirectory)new DirectoryInfo(d, Root, this)).ToList();
         }

         return _SubDirectories;
      }

      /// <summary>
      /// Builds a fresh snapshot of string values at call time. ParentName and RootName are null
      /// when the system object has no parent or root.
      /// </summary>
      IReadOnlyDictionary<string, string?> IDirectory.GetProperties()
      {
         return new Dictionary<string, string?>
         {
            { nameof(System.IO.DirectoryInfo.Attributes), _SystemDirectoryInfo.Attributes.ToString("G") },
            { nameof(System.IO.DirectoryInfo.LastAccessTime), _SystemDirectoryInfo.LastAccessTime.ToString() },
            { nameof(System.IO.DirectoryInfo.LastWriteTime), _SystemDirectoryInfo.LastWriteTime.ToString() },
            { nameof(System.IO.DirectoryInfo.Extension), _SystemDirectoryInfo.Extension },
            { nameof(System.IO.DirectoryInfo.Name), _SystemDirectoryInfo.Name },
            { nameof(System.IO.DirectoryInfo.FullName), _SystemDirectoryInfo.FullName },
            { "ParentName", _SystemDirectoryInfo.Parent != null ? _SystemDirectoryInfo.Parent.Name : null },
            { "RootName", _SystemDirectoryInfo.Root != null ? _SystemDirectoryInfo.Root.Name : null }
         };
      }

      IReadOnlyList<IDirectory> IDirectory.GetDirectories(string searchPattern, System.IO.SearchOption searchOption)
      {
         // Any other pattern or option throws NotSupportedException rather than filtering.
         if (searchPattern == "*" && searchOption == System.IO.SearchOption.TopDirectoryOnly)
         {
            return GetDirectories();
         }
         throw new NotSupportedException();
      }

      /// <summary>
      /// Nothing is cached; each call wraps a new array in new FileInfo objects.
      /// </summary>
      public IReadOnlyList<IFile> GetFiles()
      {
         var systemFiles = _SystemDirectoryInfo.GetFiles();
         if (systemFiles == null)
         {
            return new List<IFile>();
         }
         return systemFiles.Select((f) => new FileInfo(f)).ToList();
      }

      IReadOnlyList<IFile> IDirectory.GetFiles(string searchPattern, System.IO.SearchOption searchOption)
      {
         if (searchPattern == "*" && searchOption == System.IO.SearchOption.TopDirectoryOnly)
         {
            var systemFiles = _SystemDirectoryInfo.GetFiles(searchPattern, searchOption);
            if (systemFiles == null)
            {
               return new List<IFile>();
            }
            return systemFiles.Select((f) => new FileInfo(f)).ToList();
         }
         throw new NotSupportedException();
      }

      public bool HasContents()
      {
         try
         {
            // Files are listed only when there are no subdirectories. The answer is computed once.
            // Any exception is logged, tagged with the full path, and cached as false.
            _HasContents ??= GetDirectories().Count > 0 || GetFiles().Count > 0;
         }
         catch (Exception e)
         {
            _HasContents = false;
            App.Current.AddLogEntry(new(e.Message, Microsoft.Extensions.Logging.LogLevel.Error) { Tag = _SystemDirectoryInfo.FullName });
         }
         return _HasContents!.Value;
      }
   }
}
