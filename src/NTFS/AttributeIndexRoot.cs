using System;

namespace WinFileSearch.NTFS
{
    /// <summary>
    /// The value of an $INDEX_ROOT attribute: the index's parameters, then its root node.
    /// </summary>
    internal class AttributeIndexRoot
    {
        public DirectoryIndex DirectoryIndex { get; } = new();

        public AttributeIndexRoot(ReadOnlySpan<byte> buffer)
        {
            if (buffer.Length < 0x20)
            {
                throw new InvalidDirectoryIndexException();
            }

            DirectoryIndex.AddEntries(buffer[0x10..]);
        }
    }
}
