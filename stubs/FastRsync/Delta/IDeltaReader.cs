// A stand-in for FastRsync's IDeltaReader (the FastRsync library is not served on NuGet).
using System;

namespace FastRsync.Delta
{
    public interface IDeltaReader
    {
        string HashAlgorithm { get; }

        byte[] ExpectedHash { get; }

        /// <summary>Replays the delta's commands in order: literal data, or a copy from the basis (offset, length).</summary>
        void Apply(Action<byte[], int, int> writeData, Action<long, long> copy);
    }
}
