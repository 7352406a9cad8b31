// A stand-in for FastRsync's ChunkSignature (the FastRsync library is not served on NuGet).
namespace FastRsync.Signature
{
    /// <summary>One block of the basis file: where it starts, its length, weak and strong hash.</summary>
    public sealed class ChunkSignature
    {
        public long StartOffset { get; set; }

        public int Length { get; set; }

        public uint RollingChecksum { get; set; }

        public byte[] Hash { get; set; }
    }
}
