/*
 * Leases channels from the channel provider to fetch a remote file's size and its JSON metadata
 * for one chunk size, moving to a new lease whenever a channel fails with a ChannelException. Each
 * lease is disposed with a ChannelRevokationReason, either a success reason or one chosen by
 * ClassifyException, which maps exception types to a log level and message template. Any other
 * exception disposes the channel with its classification and is rethrown. Log entries go to the
 * logger taken from the context.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Jalmetra.Network.MultichannelDownloading;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

internal class DownloadHelper
{
    private readonly IChannelProvider channelProvider;
    private readonly ILogger logger;

    public DownloadHelper(MultichannelDownloaderContext context, IChannelProvider channelProvider)
    {
        this.channelProvider = channelProvider;
        this.logger = context.ContextLogger;
    }

    public async Task<long> GetFileSizeAsync(string relativeUri, CancellationToken cancellationToken)
    {
        this.logger.LogTrace("Attempting to query file size of: {RelativeUri}", relativeUri);
        // The loop ends only by returning a size or by an exception, including any exception
        // thrown while waiting for a lease, such as one raised on cancellation.
        while (true)
        {
            // Wait for a channel to become available
            var channel = await this.channelProvider.WaitForLeaseChannelAsync(cancellationToken, relativeUri, 
                this, true);
            try
            {
                var size = await channel.GetFileSizeAsync(relativeUri, cancellationToken);
                channel.Dispose(ChannelRevokationReason.FileSizeSuccessfullyReceived);
                this.logger.LogDebug("Successfully received size of {RelativeUri}: {FileSize}", relativeUri, 
                    size.ToHumanReadableSize());
                return size;
            }
            catch (ChannelException chEx)
            {
                // No rethrow here: the lease is released with its classified reason and the loop
                // asks the provider for another channel.
                channel.Dispose(ClassifyException(chEx));
            }
            catch (Exception ex)
            {
                channel.Dispose(ClassifyException(ex));
                throw;
            }
        }
    }

    /// <summary>
    /// Downloads the shared metadata file of a given file for the given chunk size and verifies it.
    /// </summary>
    /// <param name="relativeUri">Relative path of the file whose metadata is retrieved.</param>
    /// <param name="chunkSize">Chunk size to check for</param>
    /// <param name="expectedFileSize">Expected file size of the downloaded file</param>
    /// <param name="metadata">The downloaded metadata, or null if none could be found.</param>
    /// <param name="cancellationToken">Cancellation token to signal</param>
    /// <returns>False if no metadata file was found or its chunk size does not match; otherwise true.</returns>
    /// <remarks>This method will block until a channel provider is available and the metadata was downloaded successfully.
    /// </remarks>
    public bool TryReadMetadata(string relativeUri, int chunkSize, long expectedFileSize,
        out MultichannelFileMetadata metadata, CancellationToken cancellationToken)
    {
        this.logger.LogTrace("Attempting to read metadata of: {RelativeUri}", relativeUri);
        using (var memStream = new MemoryStream())
        {
            string relativePath = null;
            ILeasedChannel channel;
            // Each pass leases one channel; a ChannelException leads to another pass, and any
            // other outcome leaves the loop by break, return or throw.
            while (true)
            {
                // Get metadata for given chunk size
                relativePath = $"{relativeUri}.v4.metadata.{chunkSize}";

                // Wait for a channel to become available
                try
                {
                    // The provider throwing ChannelProviderNoAvailableChannelsException is treated
                    // as no channel having this path, so the method returns false instead of
                    // retrying.
                    channel = this.channelProvider.WaitForLeaseChannel(cancellationToken, relativePath, this, true);
                }
                catch (ChannelProviderNoAvailableChannelsException)
                {
                    //no metadata file for given chunk size can be found on any channel
                    this.logger.LogWarning("Unable to find metadata file for chunk size for file {RelativeUri}",
                        relativeUri);
                    metadata = null;
                    return false;   
                }
                try
                {
                    channel.DownloadFile(relativePath, memStream, cancellationToken);
                    channel.Dispose(ChannelRevokationReason.MetadataSuccessfullyReceived);
                }
                catch (ChannelException chEx)
                {
                    channel.Dispose(this.ClassifyException(chEx));
                    // A failed transfer may have left partial bytes in the buffer, so it is
                    // emptied and the next channel writes from the start.
                    memStream.Position = 0;
                    memStream.SetLength(0);
                    continue;
                }
                catch (Exception ex)
                {
                    channel.Dispose(this.ClassifyException(ex));
                    throw;
                }

                // Reset stream position for deserializing
                memStream.Position = 0;
                break;
            }

            // Deserialize it
            using (var reader = new StreamReader(memStream, Encoding.UTF8, true, 1024, true))
            using (var jsonReader = new JsonTextReader(reader))
            {
                var deserializer = new JsonSerializer();
                metadata = deserializer.Deserialize<MultichannelFileMetadata>(jsonReader);
            }

            this.logger.LogDebug("Successfully received file metadata of {RelativeUri}", relativeUri);

            //verify metadata
            if (metadata.ChunkSize != chunkSize)
            {
                this.logger.LogWarning("Downloaded file metadata chunk size is different then metadata");
                // Rejected metadata must not be used by the caller.
                metadata = null;
                return false;
            }
            
            // A size mismatch is only logged, with the IP addresses and diagnostics of the channel
            // that served the file added to the scope, and the metadata is still returned with
            // true.
            if (metadata.FleSize != expectedFileSize)
            {
                channel.TryGetIpAddresses(out var ipAddresses);
                channel.TryGetDiagnosticInfo(out var diagnostics);
                using(this.logger.BeginScope(new Dictionary<string, object>
                {
                    {"IpAddresses", ipAddresses.Select(ip => ip.ToString())},
                    {"Diagnostics", diagnostics},
                    {"Channel", channel}
                }))
                {
                    this.logger.LogWarning("Downloaded file metadata file size is different to expected file size {FileSize} != {MetadataSize}",
                        expectedFileSize, metadata.FleSize);
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Tests run in order and the first match wins, so a type tested earlier never reaches a
    /// broader branch below it; the reason's log level ranges from Trace for expected misses to
    /// Error for unknown exceptions.
    /// </summary>
    public ChannelRevokationReason ClassifyException(Exception exception)
    {
        if (exception is ChannelLeaseRevokedException)
            return new ChannelRevokationReason(LogLevel.Debug, "Channel lease was revoked");

        if (exception is ChannelFileNotFoundException fnfEx)
            return new ChannelRevokationReason(LogLevel.Trace, "Channel does not have the file for path: {RelativeUrl}", fnfEx.File);

        if (exception is ChannelException cEx)
        {
            // Walks to the innermost exception, so the reported type, HRESULT and message, as well
            // as the 503 check, come from the root cause; for example, a ChannelException wrapping
            // a WebException whose HttpWebResponse has status 503 yields a Trace reason.
            Exception ex = cEx;
            while (ex.InnerException != null)
                ex = ex.InnerException;
            if (ex is WebException wEx && wEx.Response is HttpWebResponse response)
                if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
                    return new ChannelRevokationReason(LogLevel.Trace,
                        "Channel is temporarily unavailable (ServiceUnavailable)");

            // Any other channel failure is treated as transient and reported at Warning with the
            // innermost exception's details.
            return new ChannelRevokationReason(LogLevel.Warning, "A transient exception of type {Exception} with HRESULT {Result} and message '{Message}' was encountered",
                ex.GetType().Name, ex.HResult, ex.Message);
        }

        // A cancelled or timed-out operation is reported as a server timeout at Trace.
        if (exception is OperationCanceledException)
            return new ChannelRevokationReason(LogLevel.Trace, "Request to the content server timed out");

        if (exception is ThreadAbortException)
            return new ChannelRevokationReason(LogLevel.Debug, "Download thread was shut down explicitly");

        if (exception is ChunkChecksumException)
            return new ChannelRevokationReason(LogLevel.Warning, "Chunk checksum verification failed");

        // Anything unmatched is reported at Error, and the exception itself is handed to the
        // reason along with its type name, HRESULT and message.
        return new ChannelRevokationReason(LogLevel.Error, exception,
            "An unkown exception of type {Exception} has occured with HRESULT {Result} and message '{Message}'",
            exception.GetType().Name, exception.HResult, exception.Message);
    }
}
