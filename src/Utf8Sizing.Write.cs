using System.Text;

internal static partial class Utf8Sizing
{
    /// <summary>
    /// Writes the UTF-8 bytes of value and a terminating zero; returns the byte count without the
    /// terminator.
    /// </summary>
    public static unsafe int WriteUtf8(string value, byte* buffer, int bufferLength)
    {
        int written;
        fixed (char* chars = value)
        {
            written = Encoding.UTF8.GetBytes(chars, value.Length, buffer, bufferLength - 1);
        }

        buffer[written] = 0;
        return written;
    }
}
