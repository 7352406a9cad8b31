/*
 * Declares hash checks over files or streams: ensure-style calls for one item or for collections
 * of (path or stream, hash) pairs, boolean checks, and raw hash computation. Each call takes a
 * two-long progress callback and a cancellation token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace PriteRix.ConsistencyControl
{
    public interface IConsistencyControlService
    {
        void EnsureConsistencyByHash(IReadOnlyCollection<(string, string)> data, Action<long, long> onProgress,
            CancellationToken cancellationToken);

        void EnsureConsistencyByHash(IReadOnlyCollection<(Stream, string)> data, Action<long, long> onProgress,
            CancellationToken cancellationToken);

        void EnsureConsistencyByHash(string filePath, string hash, Action<long, long> onProgress,
            CancellationToken cancellationToken);

        void EnsureConsistencyByHash(Stream stream, string hash, Action<long, long> onProgress,
            CancellationToken cancellationToken);

        bool CheckHash(string filePath, string hash, Action<long, long> onProgress, CancellationToken cancellationToken);

        bool CheckHash(Stream stream, string hash, Action<long, long> onProgress, CancellationToken cancellationToken);

        /// <summary>
        /// Unlike the other members, which take the expected hash as a string, this returns the
        /// computed hash as raw bytes.
        /// </summary>
        byte[] GetHash(Stream stream, Action<long, long> onProgress, CancellationToken cancellationToken);
    }
}
