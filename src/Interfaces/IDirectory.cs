/*
 * A read-only view of a directory: its identity, attributes and timestamps, its parent and root
 * links, a property listing, and enumeration of its subdirectories and files, optionally filtered
 * by a search pattern and a System.IO.SearchOption. An optional callback can be attached and is
 * typed by AddContentsEventHandler.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace WinFileSearch.Interfaces;

internal interface IDirectory
{
    /// <summary>
    /// Delegate type of OnContentAdded, which receives the directory as sender.
    /// </summary>
    public delegate void AddContentsEventHandler(IDirectory sender, EventArgs e);
    public FileAttributes Attributes { get; }
    public string FullName { get; }
    public bool IsInUse { get; }
    public string Name { get; }
    public IDirectory? Parent { get; }
    /// <summary>
    /// Unlike Parent, Root is non-nullable.
    /// </summary>
    public IDirectory Root { get; }
    public DateTime CreationTime { get; }
    public DateTime? LastWriteTime { get; }
    public DateTime? LastAccessTime { get; }

    public bool HasContents();
    public AddContentsEventHandler? OnContentAdded { get; set; }
    /// <summary>
    /// Keys are non-null strings, while values may be null.
    /// </summary>
    public IReadOnlyDictionary<string, string?> GetProperties();
    public IReadOnlyList<IDirectory> GetDirectories();
    public IReadOnlyList<IDirectory> GetDirectories(string searchPattern, SearchOption searchOption);
    public IReadOnlyList<IFile> GetFiles();
    public IReadOnlyList<IFile> GetFiles(string searchPattern, SearchOption searchOption);
}
