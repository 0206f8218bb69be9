using System;
using Res = WinFileSearch.Properties.Resources;

namespace WinFileSearch.NTFS
{
    /// <summary>
    /// A $BITMAP attribute value: one bit for each record or cluster, lowest bit first.
    /// </summary>
    internal static class AttributeBitmap
    {
        public static bool Bitset(ReadOnlySpan<byte> bitmap, int index)
        {
            if (index < 0 || index / 8 >= bitmap.Length)
            {
                throw new ArgumentException(Res.InvalidAttributeBitmap);
            }

            return (bitmap[index / 8] & (1 << (index % 8))) != 0;
        }
    }
}
