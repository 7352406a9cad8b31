// A stand-in for FastRsync's binary formats (the FastRsync library is not served on NuGet).
using System.IO;
using System.Security.Cryptography;

namespace FastRsync.Core
{
    /// <summary>
    /// The stand-in's own formats (not the library's): see stubs/FastRsync/README.md.
    /// </summary>
    internal static class StreamFormat
    {
        public static readonly byte[] SignatureHeader = { (byte)'F', (byte)'R', (byte)'S', (byte)'S', (byte)'I', (byte)'G', 1 };
        public static readonly byte[] DeltaHeader = { (byte)'F', (byte)'R', (byte)'S', (byte)'D', (byte)'L', (byte)'T', 1 };
        public const byte CopyCommand = 0x60;
        public const byte DataCommand = 0x80;
        public const byte EndOfDelta = 0xFF;
        public const string HashName = "SHA1";

        public static HashAlgorithm CreateHash() => SHA1.Create();

        public static void ExpectHeader(BinaryReader reader, byte[] header, string what)
        {
            var actual = reader.ReadBytes(header.Length);
            for (var i = 0; i < header.Length; i++)
                if (actual.Length != header.Length || actual[i] != header[i])
                    throw new InvalidDataException("The stream is not a " + what + " of this format.");
        }
    }
}
