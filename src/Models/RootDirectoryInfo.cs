/*
 * Presents a drive's root folder through IDirectory. The constructor lists the immediate
 * subfolders once and wraps each one in the project's DirectoryInfo, passing this root for both of
 * the extra arguments. Files, by contrast, are listed again on every request. As the top of the
 * tree it reports no parent, itself as root, and always in use. Listing errors are swallowed and
 * turned into empty lists, and HasContents keeps its first answer for the life of the object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using WinFileSearch.Interfaces;

namespace WinFileSearch.Models
{
    [SupportedOSPlatform("windows10.0")]
    class RootDirectoryInfo : IDirectory
    {
        /// <summary>
        /// The System.IO type is spelled out in full because the unqualified DirectoryInfo in this
        /// namespace is the project's own three-argument type.
        /// </summary>
        private readonly System.IO.DirectoryInfo _SystemDirectoryInfo;
        /// <summary>
        /// Null until HasContents first runs; after that it holds the computed answer.
        /// </summary>
        private bool? _HasContents;

        bool IDirectory.IsInUse => true;

        FileAttributes IDirectory.Attributes => _SystemDirectoryInfo.Attributes;

        string IDirectory.FullName => _SystemDirectoryInfo.FullName;

        string IDirectory.Name => _SystemDirectoryInfo.Name;

        IDirectory IDirectory.Parent => null;

        IDirectory IDirectory.Root => this;

        DateTime IDirectory.CreationTime => _SystemDirectoryInfo.CreationTime;

        DateTime? IDirectory.LastWriteTime => _SystemDirectoryInfo.LastWriteTime;

        DateTime? IDirectory.LastAccessTime => _SystemDirectoryInfo.LastAccessTime;

        /// <summary>
        /// A snapshot taken in the constructor, so folders created or removed later are not
        /// reflected.
        /// </summary>
        protected List<IDirectory> SubDirectories { get; private set; }

        public IDirectory.AddContentsEventHandler OnContentAdded { get; set; }

        public RootDirectoryInfo(string directoryPath)
        {
            _SystemDirectoryInfo = new System.IO.DirectoryInfo(directoryPath);

            try
            {
                SubDirectories = _SystemDirectoryInfo.GetDirectories().
                    Select(d => (IDirectory)new DirectoryInfo(d, this, this)).ToList();
            }
            catch
            {
                // Any failure while listing, such as denied access, leaves the root with no
                // subfolders instead of failing construction.
                SubDirectories = new List<IDirectory>();
            }
        }

        IReadOnlyList<IDirectory> IDirectory.GetDirectories()
        {
            return SubDirectories;
        }

        IReadOnlyDictionary<string, string> IDirectory.GetProperties()
        {
            // Dates not past the FILETIME epoch become empty strings. ParentName uses
            // null-conditional access, so for a drive root, which has no parent, it is null.
            var properties = new Dictionary<string, string>
            {
                { "Attributes", _SystemDirectoryInfo.Attributes.ToString("G") },
                { "LastAccessTime", IsDateTimeValid(_SystemDirectoryInfo.LastAccessTime) ? _SystemDirectoryInfo.LastAccessTime.ToString() : string.Empty },
                { "LastWriteTime", IsDateTimeValid(_SystemDirectoryInfo.LastWriteTime) ? _SystemDirectoryInfo.LastWriteTime.ToString() : string.Empty },
                { "Extension", _SystemDirectoryInfo.Extension },
                { "Name", _SystemDirectoryInfo.Name },
                { "FullName", _SystemDirectoryInfo.FullName },
                { "ParentName", _SystemDirectoryInfo.Parent?.Name},
                { "RootName", _SystemDirectoryInfo.Root?.Name}
            };

            // Exists is added only when the folder is missing, so whenever the key is present its
            // value is "False".
            if (!_SystemDirectoryInfo.Exists)
            {
                properties.Add("Exists", _SystemDirectoryInfo.Exists.ToString());
            }

            return properties;
        }

        IReadOnlyList<IDirectory> IDirectory.GetDirectories(string searchPattern, SearchOption searchOption)
        {
            // Only the match-all, top-level query is supported, and it is answered from the
            // subfolder snapshot; any other pattern or option throws NotImplementedException.
            if ((searchPattern == "*") && (searchOption == SearchOption.TopDirectoryOnly))
            {
                return ((IDirectory)this).GetDirectories();
            }

            throw new NotImplementedException();
        }

        /// <summary>
        /// Reads the folder on every call with no caching, and any exception returns an empty list,
        /// so an unreadable root looks empty.
        /// </summary>
        public IReadOnlyList<IFile> GetFiles()
        {
            try
            {
                var systemFiles = _SystemDirectoryInfo.GetFiles();

                if (systemFiles is null)
                {
                    return new List<IFile>();
                }

                return systemFiles.Select(f => new Models.FileInfo(f)).ToList();

            }
            catch
            {
                return new List<IFile>();
            }
        }

        IReadOnlyList<IFile> IDirectory.GetFiles(string searchPattern, SearchOption searchOption)
        {
            if ((searchPattern == "*") && (searchOption == SearchOption.TopDirectoryOnly))
            {
                try
                {
                    var systemFiles = _SystemDirectoryInfo.GetFiles(searchPattern, searchOption);

                    if (systemFiles is null)
                    {
                        return new List<IFile>();
                    }

                    return systemFiles.Select(f => new Models.FileInfo(f)).ToList();

                }
                catch
                {
                    return new List<IFile>();
                }
            }

            throw new NotImplementedException();
        }

        public bool HasContents()
        {
            // ?? binds more loosely than ||, so once a cached value exists it is returned without
            // listing anything. Otherwise files are listed first, and subfolders are checked only
            // when no file is found.
            bool hasContents = _HasContents ??
                (GetFiles().Count > 0) || (SubDirectories.Count > 0);

            _HasContents = hasContents;

            return hasContents;
        }

        /// <summary>
        /// Dates at or before the FILETIME epoch of 1601-01-01 UTC count as unset; the local time
        /// is compared in UTC, so the time zone does not matter.
        /// </summary>
        private readonly static DateTime _MinFileDateTime = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The comparison is strict: for example, 1601-01-01 01:00 local time in a UTC+1 zone
        /// converts to exactly the epoch and is rejected.
        /// </summary>
        private static bool IsDateTimeValid(DateTime dateTime)
        {
            return dateTime.ToUniversalTime() > _MinFileDateTime;
        }

    }
}
