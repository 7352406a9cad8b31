/*
 * Converts native null-terminated UTF-8 strings to managed strings, and packs a list of strings
 * into one caller-supplied buffer with a pointer table.
 */
using System.Collections.Generic;
using System.Text;
using Jalmetra.Egs.Sdk;

internal static unsafe class Utf8Marshaller
{
    public static string PtrToString(byte* ptr)
    {
        return PtrToNullableString(ptr) ?? throw new EgsSdkException("Native string is null.");
    }

    public static string? PtrToNullableString(byte* ptr)
    {
        return ptr == null ? null : Encoding.UTF8.GetString(ptr, MeasureCString(ptr));
    }

    public static int MeasureCString(byte* ptr)
    {
        var length = 0;
        while (*ptr++ != 0)
        {
            length++;
        }

        return length;
    }

    /// <summary>
    /// Writes each value's bytes at current, records that start in array, then skips one byte as
    /// the string's terminator slot. array needs one slot per value, and bufferLength must cover
    /// all bytes plus those slots.
    /// </summary>
    public static void FillUtf8Array(byte** array, byte* buffer, int bufferLength, IEnumerable<string> values)
    {
        var index   = 0;
        var end     = buffer + bufferLength;
        var current = buffer;
        foreach (var value in values)
        {
            array[index] = current;
            fixed (char* chars = value)
            {
                current += Encoding.UTF8.GetBytes(chars, value.Length, current, (int) (end - current));
            }

            current++;
            index++;
        }
    }
}
