/*
 * Serves file sizes, byte ranges and whole files from one mirror over HttpWebRequest. Every
 * request is built by CreateRequest, which resolves the relative path against the transport
 * endpoint and sets both timeouts. Every failure goes through ToChannelException, which turns it
 * into a cancellation, a not-found that records the path, or a counted error. CanDownloadFile
 * reads the error count and missing-path set that these failures fill, and ResetErrors empties
 * both. _runningRequests counts requests in flight for IsBusy, and body reads raise the start,
 * per-read and completion events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Jalmetra.Network.MultichannelDownloading;
using Microsoft.Extensions.Logging;

/// <summary>
/// The HTTP mirror channel that SchemeChannelFactory creates for one ChannelSettings entry. The two
/// accepted endpoint schemes stand for the two web transports: StringTable.grq(6283) for https,
/// StringTable.grq(6284) for plain http. The size is asked with HEAD, a chunk is a ranged GET and
/// a whole file a plain GET. A 404 makes the channel unable to serve that path; other failures
/// count as errors, and after MaxErrors the channel serves nothing until ResetErrors.
/// </summary>
internal class HttpMirrorChannel : IChannel
{
    /// <summary>
    /// Once _errors reaches 3, for example after three timeouts, CanDownloadFile returns false; 404
    /// answers never add to this count.
    /// </summary>
    private const int MaxErrors = 3;
    /// <summary>
    /// Thirty seconds, applied both to getting the response and to each read or write on its
    /// stream.
    /// </summary>
    private const int RequestTimeoutMs = 30000;

    private readonly ILogger _logger;
    private readonly Uri _transportEndpoint;
    /// <summary>
    /// Paths answered with 404; only the keys are read, and the value is always true.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _missingFiles = new ConcurrentDictionary<string, bool>();
    private int _errors;
    /// <summary>
    /// Changed only through Interlocked, since requests may run on several threads at once.
    /// </summary>
    private int _runningRequests;

    public bool IsSpare { get; }
    public bool IsBusy => _runningRequests > 0;
    public Uri Endpoint { get; }

    public event Action OnDataReadingStarted;
    public event Action<int> OnDataRead;
    public event Action OnDataReadingCompleted;

    public HttpMirrorChannel(ChannelSettings settings, MultichannelDownloaderContext context)
    {
        Endpoint = settings.Endpoint;
        IsSpare = settings.IsSpare;
        _logger = context.ContextLogger;
        // Only the scheme is swapped while host, port and path stay, so the endpoint's own scheme
        // merely selects https or http.
        _transportEndpoint = new UriBuilder(settings.Endpoint)
        {
            Scheme = settings.Endpoint.Scheme == StringTable.grq(6283) ? Uri.UriSchemeHttps : Uri.UriSchemeHttp
        }.Uri;
    }

    public bool CanDownloadFile(string relativeUri)
    {
        // A null path skips the missing-file lookup, since a ConcurrentDictionary key cannot be
        // null; such a call only checks the error count.
        return _errors < MaxErrors && (relativeUri == null || !_missingFiles.ContainsKey(relativeUri));
    }

    public async Task<long> GetFileSizeAsync(string relativeUri, CancellationToken cancellationToken)
    {
        var request = CreateRequest(relativeUri, WebRequestMethods.Http.Head);
        Interlocked.Increment(ref _runningRequests);
        try
        {
            // Cancelling aborts the request, so the awaited response fails and ToChannelException
            // reports it as a cancellation.
            using (cancellationToken.Register(request.Abort))
            using (var response = (HttpWebResponse) await request.GetResponseAsync().ConfigureAwait(false))
            {
                // HttpWebResponse gives -1 here when the server sends no Content-Length.
                return response.ContentLength;
            }
        }
        catch (Exception ex)
        {
            throw ToChannelException(relativeUri, ex, cancellationToken);
        }
        finally
        {
            Interlocked.Decrement(ref _runningRequests);
        }
    }

    public void FillChunk(string relativeUri, IChunk chunk, CancellationToken cancellationToken)
    {
        var request = CreateRequest(relativeUri, WebRequestMethods.Http.Get);
        // Range ends are inclusive: a 1024-byte chunk at offset 4096 asks for bytes 4096 to 5119.
        request.AddRange(chunk.Offset, chunk.Offset + chunk.Size - 1);
        Read(relativeUri, request, cancellationToken, (response, body) =>
        {
            // A server that ignores Range sends the file from its start.
            if (response.StatusCode != HttpStatusCode.PartialContent && chunk.Offset != 0)
                throw new WebException($"The server ignored the range of {chunk}", WebExceptionStatus.ProtocolError);
            chunk.FillFrom(body);
        });
    }

    public void DownloadFile(string relativeUri, Stream destinationStream, CancellationToken cancellationToken)
    {
        var request = CreateRequest(relativeUri, WebRequestMethods.Http.Get);
        // The whole body is copied; the destination stream is neither rewound nor closed here.
        Read(relativeUri, request, cancellationToken, (response, body) => body.CopyTo(destinationStream));
    }

    public void ResetErrors()
    {
        // After this, a channel disabled by errors or by 404s may serve again.
        Interlocked.Exchange(ref _errors, 0);
        _missingFiles.Clear();
    }

    public void AddError(Exception exception)
    {
        // Also reached from ToChannelException for each failure that is neither a cancellation nor
        // a 404; the incremented count is the one logged.
        var errors = Interlocked.Increment(ref _errors);
        _logger.LogDebug(exception, "{Channel} has {Errors} errors", this, errors);
    }

    public bool TryGetIpAddresses(out IPAddress[] ips)
    {
        try
        {
            // The scheme swap leaves the host unchanged; any failure, such as an unknown host,
            // yields an empty array and false.
            ips = Dns.GetHostAddresses(_transportEndpoint.DnsSafeHost);
            return true;
        }
        catch (Exception)
        {
            ips = new IPAddress[0];
            return false;
        }
    }

    public bool TryGetDiagnosticInfo(out IReadOnlyDictionary<string, string> diagnosticInfo)
    {
        // A snapshot: the counts are read once, without locking.
        diagnosticInfo = new Dictionary<string, string>
        {
            { "Endpoint", Endpoint.ToString() },
            { "Errors", _errors.ToString() },
            { "MissingFiles", _missingFiles.Count.ToString() }
        };
        return true;
    }

    public void Dispose()
    {
        // Raisers use ?.Invoke on these fields, so once cleared, later reads raise nothing.
        OnDataReadingStarted = null;
        OnDataRead = null;
        OnDataReadingCompleted = null;
    }

    public override string ToString()
    {
        // Spare channels are prefixed with "SPARE ", as seen in log and exception messages.
        return (IsSpare ? "SPARE " : "") + Endpoint;
    }

    private HttpWebRequest CreateRequest(string relativeUri, string method)
    {
        // By Uri resolution rules, a relative path starting with a slash replaces the endpoint's
        // whole path, and one without replaces only the last segment unless the endpoint ends with
        // a slash.
        var request = (HttpWebRequest) WebRequest.Create(new Uri(_transportEndpoint, relativeUri));
        request.Method = method;
        request.Timeout = RequestTimeoutMs;
        request.ReadWriteTimeout = RequestTimeoutMs;
        return request;
    }

    private void Read(string relativeUri, HttpWebRequest request, CancellationToken cancellationToken,
        Action<HttpWebResponse, Stream> readBody)
    {
        // Counted before the response is requested, so IsBusy also covers the wait for headers.
        Interlocked.Increment(ref _runningRequests);
        try
        {
            using (cancellationToken.Register(request.Abort))
            using (var response = (HttpWebResponse) request.GetResponse())
            using (var body = new ProgressStream(response.GetResponseStream(), read => OnDataRead?.Invoke(read)))
            {
                // Raised only once a response has arrived, so a request that fails earlier raises
                // neither this nor the completion event.
                OnDataReadingStarted?.Invoke();
                try
                {
                    readBody(response, body);
                }
                finally
                {
                    // In a finally block, so every started read is matched by a completion event
                    // even when readBody throws.
                    OnDataReadingCompleted?.Invoke();
                }
            }
        }
        catch (Exception ex)
        {
            throw ToChannelException(relativeUri, ex, cancellationToken);
        }
        finally
        {
            Interlocked.Decrement(ref _runningRequests);
        }
    }

    private Exception ToChannelException(string relativeUri, Exception exception, CancellationToken cancellationToken)
    {
        // The body of an error answer is closed so its connection goes back to the pool; the
        // response stays readable for the status checks (404 here, 503 in DownloadHelper).
        if (exception is WebException { Response: { } errorResponse })
        {
            try
            {
                errorResponse.GetResponseStream()?.Close();
            }
            catch (Exception)
            {
            }
        }

        // Checked first, so an abort caused by the token is neither counted as an error nor
        // recorded as a missing file.
        if (cancellationToken.IsCancellationRequested)
            return new OperationCanceledException(cancellationToken);

        if (exception is WebException webException && webException.Response is HttpWebResponse response &&
            response.StatusCode == HttpStatusCode.NotFound)
        {
            // From now on CanDownloadFile refuses this path until ResetErrors is called.
            _missingFiles[relativeUri] = true;
            return new ChannelFileNotFoundException(this, relativeUri, exception);
        }

        AddError(exception);
        return new ChannelException(this, $"{this} failed to serve \"{relativeUri}\": {exception.Message}", exception);
    }
}
