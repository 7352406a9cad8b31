// A stand-in for FastRsync's Signature (the FastRsync library is not served on NuGet).
using System.Collections.Generic;

namespace FastRsync.Signature
{
    public sealed class Signature
    {
        public string HashAlgorithm { get; set; }

        public string RollingChecksumAlgorithm { get; set; }

        public int ChunkSize { get; set; }

        public List<ChunkSignature> Chunks { get; } = new List<ChunkSignature>();
    }
}
