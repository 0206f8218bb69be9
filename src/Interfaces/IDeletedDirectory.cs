/*
 * Minimal deleted-directory contract: the partition it belongs to, which may be null.
 */
namespace WinFileSearch.Interfaces;

internal interface IDeletedDirectory
{
    public IPartition? Partition { get; }
}
