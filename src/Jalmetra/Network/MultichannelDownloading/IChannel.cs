/*
 * Contract for one mirror. It reports its endpoint and whether it is spare or busy, gets file
 * sizes asynchronously, and fills chunks or whole streams synchronously. It keeps an error record
 * that callers add to and reset, raises events around data reading (OnDataRead carries an int),
 * and offers try-methods for IP addresses and diagnostics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Jalmetra.Network.MultichannelDownloading
{
    /// <summary>
    /// One download mirror. CanDownloadFile(null) asks whether the channel can serve anything at all.
    /// </summary>
    public interface IChannel : IDisposable
    {
        bool IsSpare { get; }
        bool IsBusy { get; }
        Uri Endpoint { get; }

        event Action OnDataReadingStarted;
        event Action<int> OnDataRead;
        event Action OnDataReadingCompleted;

        bool CanDownloadFile(string relativeUri);
        Task<long> GetFileSizeAsync(string relativeUri, CancellationToken cancellationToken);
        void FillChunk(string relativeUri, IChunk chunk, CancellationToken cancellationToken);
        void DownloadFile(string relativeUri, Stream destinationStream, CancellationToken cancellationToken);
        void ResetErrors();
        void AddError(Exception exception);
        bool TryGetIpAddresses(out IPAddress[] ips);
        bool TryGetDiagnosticInfo(out IReadOnlyDictionary<string, string> diagnosticInfo);
    }
}
