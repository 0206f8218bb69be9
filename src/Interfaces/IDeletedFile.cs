/*
 * A deleted file that can copy its data from a partition stream into any target Stream.
 */
using System.IO;

namespace WinFileSearch.Interfaces;

internal interface IDeletedFile : IFile
{
    public IPartition? Partition { get; }

    public void CopyTo(IPartitionStream srcStream, Stream targetStream);
}
