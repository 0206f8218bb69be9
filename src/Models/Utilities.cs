/*
 * Two helpers: a Sum overload that adds up a UInt64 taken from each item, and SizeToString, which
 * renders a byte count in 1024-based units, with TrimFraction shortening the decimals.
 */
using System;
using System.Collections.Generic;

namespace WinFileSearch.Models
{
    static class Utilities
    {
        /// <summary>
        /// An empty sequence returns 0; the selector runs once per item, in enumeration order.
        /// </summary>
        public static UInt64 Sum<T>(this IEnumerable<T> values, Func<T, UInt64> getUInt64)
        {
            UInt64 sum = 0;

            foreach (var value in values)
            {
                sum += getUInt64.Invoke(value);
            }

            return sum;
        }

        /// <summary>
        /// Picks the largest 1024-power unit not above the size. For example, 20,000,000 bytes is
        /// 19.073 MB under "n3", trimmed to "19.07 MB", while 1536 bytes gives "1.500 KB".
        /// </summary>
        public static string SizeToString(UInt64 size)
        {
            if (size < 1024)
            {
                return $"{size} bytes";
            }

            decimal dSize = Convert.ToDecimal(size);

            if (dSize < 1048576)
            {
                return $"{TrimFraction((dSize / 1024).ToString("n3"))} KB";
            }

            if (dSize < 1073741824)
            {
                return $"{TrimFraction((dSize / 1048576).ToString("n3"))} MB";
            }

            if (dSize < 1099511627776)
            {
                return $"{TrimFraction((dSize / 1073741824).ToString("n3"))} GB";
            }

            if (dSize < 1125899906842624)
            {
                return $"{TrimFraction((dSize / 1099511627776).ToString("n3"))} TB";
            }

            return $"{TrimFraction((dSize / 1125899906842624).ToString("n3"))} PB";
        }

        /// <summary>
        /// Text of five characters or fewer, such as "1.500", passes unchanged, as does text with
        /// no '.'. Otherwise the cut depends on where '.' sits: "12.345" keeps two decimals
        /// ("12.34"), "123.456" keeps one ("123.4"), and "1,023.999" keeps none ("1,023").
        /// </summary>
        private static string TrimFraction(string text)
        {
            if (text.Length <= 5)
            {
                return text;
            }

            int point = text.IndexOf('.');

            if (point < 0)
            {
                return text;
            }

            return point switch
            {
                0 or 1 => text,
                2 => text.Substring(0, point + 3),
                3 => text.Substring(0, point + 2),
                _ => text.Substring(0, point),
            };
        }
    }
}
