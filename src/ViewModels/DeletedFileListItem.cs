/*
 * List item for a deleted file: it reuses the base item's file, adds the record index taken from
 * the request, and exposes the file's length as its allocated size and its last access time.
 */
using System;
using WinFileSearch.Interfaces;
using WinFileSearch.Requests;

namespace WinFileSearch.ViewModels;

internal class DeletedFileListItem : FileListItem
{
    public int FileRecordIndex { get; init; }

    public ulong AllocatedSize => DeletedFile.Length;

    public DateTime? DateLastAccessed => DeletedFile.LastAccessTime;

    public IFile DeletedFile => File;

    ///<inheritdoc cref="FileListItem.FileListItem(IFile)"/>
    public DeletedFileListItem(AddDeletedFileRequest request) : this(request.DeletedFile, request.FileRecordIndex)
    {
    }

    ///<inheritdoc cref="FileListItem.FileListItem(IFile)"/>
    public DeletedFileListItem(IFile deletedFile, int fileRecordIndex) : base(deletedFile)
    {
        FileRecordIndex = fileRecordIndex;
    }
}
