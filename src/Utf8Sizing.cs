/*
 * Computes worst-case UTF-8 buffer sizes for strings about to be written to native memory.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

internal static partial class Utf8Sizing
{
    public static int GetUtf8BufferSize(this string str)
    {
        // The worst case plus a terminator byte: a 3-char string gives GetMaxByteCount(3) = 12, so
        // 13.
        return Encoding.UTF8.GetMaxByteCount(str.Length) + 1;
    }

    public static int GetUtf8BufferSize(this IReadOnlyCollection<string> collection)
    {
        return Encoding.UTF8.GetMaxByteCount(collection.Sum(s => s.Length) + collection.Count);
    }

    public static int GetUtf8BufferSize(this ICollection<string> collection)
    {
        return Encoding.UTF8.GetMaxByteCount(collection.Sum(s => s.Length) + collection.Count);
    }
}
