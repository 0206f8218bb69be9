/*
 * Common file view: attributes, an in-use flag, names, timestamps and a length. LastWriteTime and
 * LastAccessTime may be absent, while CreationTime may not.
 */
using System;
using System.IO;

namespace WinFileSearch.Interfaces
{
    internal interface IFile
    {
        public FileAttributes Attributes { get; }
        public bool IsInUse { get; }
        public string Name { get; }
        public string FullName { get; }
        public DateTime CreationTime { get; }
        public DateTime? LastWriteTime { get; }
        public DateTime? LastAccessTime { get; }
        public ulong Length { get; }
    }
}
