// A stand-in for FastRsync's rolling checksum (the FastRsync library is not served on NuGet).
namespace FastRsync.Core
{
    /// <summary>
    /// The rsync weak checksum: a = sum of the bytes, b = sum of the running a values, both mod 2^16;
    /// the value is b &lt;&lt; 16 | a. It can be moved one byte along in O(1).
    /// </summary>
    internal static class RollingChecksum
    {
        public const string Name = "Adler32";

        public static uint Calculate(byte[] block, int offset, int count)
        {
            uint a = 0, b = 0;
            for (var i = 0; i < count; i++)
            {
                a += block[offset + i];
                b += a;
            }
            return ((b & 0xffff) << 16) | (a & 0xffff);
        }

        public static uint Rotate(uint checksum, byte remove, byte add, int chunkSize)
        {
            var a = checksum & 0xffff;
            var b = checksum >> 16;
            a = (a - remove + add) & 0xffff;
            b = (b - (uint)chunkSize * remove + a) & 0xffff;
            return (b << 16) | a;
        }
    }
}
