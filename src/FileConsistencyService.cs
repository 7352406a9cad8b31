/*
 * Verifies MD5 checksums of files or streams against expected hex strings, and throws when one
 * does not match. The path-based overloads open each file read-only through the file manager and
 * pass the stream to the stream overloads. The batch overload opens every file first, checks them
 * in order and disposes them all in a finally block. Progress from each stream is folded into
 * running totals across the batch, and GetHash throttles callbacks to one per 300 ms, then sends a
 * final call. If the hashing block throws TargetInvocationException, a fallback MD5 implementation
 * hashes the stream instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PriteRix;
using PriteRix.ConsistencyControl;
using PriteRix.Utils;
using Eft.Launcher;
using Eft.Launcher.Security.Cryptography.MD5;
using Microsoft.Extensions.Logging;

[Obsolete]
internal class FileConsistencyService : IConsistencyControlService {
    /// <summary>
    /// Applies only to the in-loop callbacks in GetHash; the closing callback after hashing is
    /// always sent.
    /// </summary>
    private const int OnProgressCooldown = 300; //ms

    private readonly IFileManager _fileManager;
    private readonly ILogger _logger;

    public FileConsistencyService(IFileManager fileManager, ILogger<FileConsistencyService> logger) {
        _fileManager = fileManager;
        _logger = logger;
    }

    public void EnsureConsistencyByHash(IReadOnlyCollection<(string, string)> data, Action<long, long> onProgress,
        CancellationToken cancellationToken) {
        // If opening any file throws, the finally block still disposes the files already opened.
        var streams = new List<(Stream, string)>(data.Count);
        try {
            foreach (var (path, hash) in data) {
                streams.Add((_fileManager.CaptureFile(path, FileMode.Open, FileAccess.Read, FileShare.Read), hash));
            }

            EnsureConsistencyByHash(streams, onProgress, cancellationToken);
        } finally {
            foreach (var (stream, _) in streams) {
                stream.Dispose();
            }
        }
    }

    public void EnsureConsistencyByHash(IReadOnlyCollection<(Stream, string)> data, Action<long, long> onProgress,
        CancellationToken cancellationToken) {
        // Bytes reported so far for the current stream; it is reset after each stream is checked.
        var streamProcessedSize = 0L;
        var totalSize = 0L;
        // Total length of the streams already fully checked.
        var dataProcessed = 0L;

        // The per-stream size passed in is ignored, and totals across all streams are reported.
        // Example: with lengths 100 and 50, being 30 bytes into the second reports (130, 150).
        // totalSize is read when the callback runs, so setting it below is in time.
        var wrappedOnProgress = onProgress == null
            ? (Action<long, long>)null
            : (bytesProcessed, currentStreamSize) => {
                streamProcessedSize = bytesProcessed;
                onProgress(dataProcessed + streamProcessedSize, totalSize);
            };

        // Summing Length needs every stream to support it, and this happens before any hashing
        // begins.
        totalSize = data.Sum((d) => d.Item1.Length);
        foreach (var (stream, hash) in data) {
            // A mismatch throws here, so the remaining streams are not checked.
            EnsureConsistencyByHash(stream, hash, wrappedOnProgress, cancellationToken);
            // Advances by the whole Length rather than by the bytes actually hashed.
            dataProcessed += stream.Length;
            streamProcessedSize = 0;
        }
    }

    public void EnsureConsistencyByHash(string filePath, string hash, Action<long, long> onProgress,
        CancellationToken cancellationToken) {
        using (var file = _fileManager.CaptureFile(filePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            EnsureConsistencyByHash(file, hash, onProgress, cancellationToken);
        }
    }

    public void EnsureConsistencyByHash(Stream stream, string hash, Action<long, long> onProgress,
        CancellationToken cancellationToken) {
        if (!CheckHash(stream, hash, onProgress, cancellationToken)) {
            // Uses the file name for a FileStream, and otherwise the stream's type name, in both
            // the log entry and the exception.
            var path = (stream is FileStream fileStream ? fileStream.Name : null) ?? stream.GetType().Name;
            _logger.LogError(PriteRixResources.DebugInfo_MD5CheckFailed, path, stream.Length);

            throw ConsistencyControlServiceException.ChecksumDoesNotMatch(path);
        }
    }

    public bool CheckHash(string filePath, string hash, Action<long, long> onProgress,
        CancellationToken cancellationToken) {
        using (var file = _fileManager.CaptureFile(filePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
            return CheckHash(file, hash, onProgress, cancellationToken);
        }
    }

    public bool CheckHash(Stream stream, string hash, Action<long, long> onProgress,
        CancellationToken cancellationToken) {
        // The comparison ignores case, so an expected hash in upper or lower case matches the
        // computed hex text.
        return GetHash(stream, onProgress, cancellationToken).ToHex().ToLowerInvariant() == hash.ToLowerInvariant();
    }

    public byte[] GetHash(Stream stream, Action<long, long> onProgress, CancellationToken cancellationToken) {
        byte[] hash;
        try {
            using (var md5 = System.Security.Cryptography.MD5.Create()) {
                // MinValue makes the first chunk always trigger a callback, because the gap from
                // MinValue far exceeds the cooldown.
                var lastProgress = DateTime.MinValue;
                var buffer = new byte[4096];

                // The count of bytes remaining from the current position: hashing starts wherever
                // the stream currently stands.
                var bytesToHash = stream.Length - stream.Position;
                // Counts only bytes read in this call, starting from zero even when the stream did
                // not start at position 0.
                long totalBytesRead = 0;
                int bytesRead;
                do {
                    // Cancellation is checked before each read and is not caught below, so it
                    // reaches the caller.
                    cancellationToken.ThrowIfCancellationRequested();
                    bytesRead = stream.Read(buffer, 0, buffer.Length);
                    md5.TransformBlock(buffer, 0, bytesRead, buffer, 0);

                    totalBytesRead += bytesRead;

                    if (onProgress != null) {
                        var now = DateTime.Now;
                        if ((now - lastProgress).TotalMilliseconds > OnProgressCooldown) {
                            lastProgress = now;

                            onProgress(totalBytesRead, stream.Length);
                        }
                    }
                } while (bytesRead != 0 && totalBytesRead < bytesToHash);

                // An empty final block completes the digest; md5.Hash is read only after this
                // call.
                md5.TransformFinalBlock(buffer, 0, 0);

                hash = md5.Hash;
            }
        } catch (System.Reflection.TargetInvocationException) {
            // Any TargetInvocationException raised in the block above leads to the fallback
            // implementation.
            _logger.LogWarning(PriteRixResources.Warn_FallbackMD5);
            var fallBackMd5 = new MD5();
            fallBackMd5.SetValueFromStream(stream);
            hash = fallBackMd5.HashAsByteArray;
        }

        // Sent whatever the throttle allowed, so listeners always see (Length, Length) at the end.
        onProgress?.Invoke(stream.Length, stream.Length);

        return hash;
    }
}
