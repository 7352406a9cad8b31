/*
 * Connects to one WebSocket URI on a pool thread that the constructor starts, and receives text
 * frames in a loop. Each frame goes to another pool thread, which deserializes it and calls the
 * subscribers registered for its exact runtime type. Subscriptions live in a type-keyed dictionary
 * that callers and those threads share under a lock. Waiters watch two cancellation sources: _cts
 * ends the channel, while _internalCts signals an unrecoverable failure whose exception is stored
 * in _connectionFailedException. WebSocket connection failures are retried with the configured
 * delays. When the loop ends, the socket is closed and OnChannelClosed is raised.
 */
using System;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Collections.Generic;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Eft.Launcher;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PriteRix.WebSockets
{
    internal class WebSocketChannel : IWebSocketChannel
    {
        private readonly WebSocketSettings                          _settings;
        private readonly ILogger                                    _logger;
        /// <summary>
        /// Keyed by the exact runtime type of the deserialized message; each list holds the handles
        /// in the order they subscribed.
        /// </summary>
        private readonly Dictionary<Type, List<Subscription>>       _subscriptions;
        /// <summary>
        /// Cancelled by the caller's token, by Dispose, or at the end of HandleMessages; cancelling
        /// it aborts the pending connect or receive call.
        /// </summary>
        private readonly CancellationTokenSource                    _cts;
        /// <summary>
        /// Cancelled only after an unrecoverable failure, once _connectionFailedException is set;
        /// WaitForMessageAsync turns that into a faulted task.
        /// </summary>
        private readonly CancellationTokenSource                    _internalCts;
        private          WebSocket                                  _socket;
        private          Exception                                  _connectionFailedException;

        public event Action OnChannelClosed;
        public string Name { get; }

        public Uri ChannelUri { get; }


        public WebSocketChannel(Uri channelUri, WebSocketSettings settings, CancellationToken cancellationToken,
            ILogger               logger,
            string                name = null)
        {
            ChannelUri = channelUri;
            _settings  = settings;
            _logger    = logger;

            _subscriptions = new Dictionary<Type, List<Subscription>>();

            _cts = new CancellationTokenSource();

            // Links the caller's token, so cancelling it stops the channel the same way Dispose
            // does.
            cancellationToken.Register(_cts.Cancel);

            _internalCts = new CancellationTokenSource();

            Name = channelUri.ToString();

            // The receive loop starts at once and runs for the channel's lifetime, so construction
            // never waits for the connection.
            ThreadPool.QueueUserWorkItem(_ => HandleMessages());
        }

        public void Dispose()
        {
            // After a failure, _internalCts is set and HandleMessages has already cancelled _cts
            // in its finally block. Otherwise, cancelling _cts makes the blocked receive throw and
            // the loop shut down.
            if (!_internalCts.IsCancellationRequested)
                _cts.Cancel();
        }

        public IDisposable Subscribe<TMessage>(Action<TMessage> messageReceivedCallback,
            [CallerMemberName]
            string subscriberName = "anonymous")
        {
            // The cast succeeds for dispatched messages, because HandleMessage only calls
            // subscribers registered under the message's exact runtime type.
            var subscription = new Subscription(typeof(TMessage), wsm => messageReceivedCallback((TMessage) wsm),
                RemoveSubscription, subscriberName);

            // The dictionary and lists are locked, as messages are dispatched from pool threads.
            lock (_subscriptions)
            {
                if (!_subscriptions.TryGetValue(typeof(TMessage), out var typeSubscriptions))
                {
                    typeSubscriptions = new List<Subscription>();
                    _subscriptions.Add(typeof(TMessage), typeSubscriptions);
                }

                typeSubscriptions.Add(subscription);
            }

            return subscription;
        }


        public async Task<TMessage> WaitForMessageAsync<TMessage>(CancellationToken cancellationToken = default)
        {
            // A closed or disposed channel fails at once instead of waiting for a message that
            // cannot arrive.
            _cts.Token.ThrowIfCancellationRequested();

            var tcs = new TaskCompletionSource<TMessage>();

            // Whichever of four events comes first completes the task: the next TMessage, a
            // connection failure (which faults it with the stored exception), channel cancellation
            // or caller cancellation. A token that is already cancelled runs its callback inside
            // Register. Leaving the using blocks removes the one-shot subscription and the
            // registrations.
            using (_internalCts.Token.Register(() => tcs.TrySetException(_connectionFailedException)))
            using (_cts.Token.Register(() => tcs.TrySetCanceled()))
            using (cancellationToken.Register(() => tcs.TrySetCanceled()))
            using (Subscribe<TMessage>(tcs.SetResult, $"{nameof(WebSocketChannel)}.{nameof(WaitForMessageAsync)}")) 
                return await tcs.Task;
        }
        
        /// <summary>
        /// Called from Subscription.Dispose. Removing a handle twice, or one whose type has no
        /// list, changes nothing.
        /// </summary>
        private void RemoveSubscription(Subscription subscription)
        {
            lock (_subscriptions)
                if (_subscriptions.TryGetValue(subscription.MessageType, out var typeSubscriptions))
                    typeSubscriptions.Remove(subscription);
        }

        private void HandleMessages()
        {
            try
            {
                _logger.LogDebug("Started receiving messages on {WebSocketChannelName}", Name);

                // ReconnectionAttempts holds the delays between tries. With {1000, 5000}, a
                // failing connection is tried three times: attempt 0 waits 1000 ms, attempt 1
                // waits 5000 ms, and attempt 2 rethrows. An empty array allows a single try.
                for (var attempt = 0; attempt <= _settings.ReconnectionAttempts.Length; attempt++)
                {
                    try
                    {
                        try
                        {
                            // The native client throws PlatformNotSupportedException where the
                            // platform lacks it, so the managed implementation is the fallback.
                            _socket = new ClientWebSocket();
                        }
                        catch (PlatformNotSupportedException)
                        {
                            _logger.LogInformation("Native WebSocket client is not supported on {OSVersion}. Using the managed client instead",
                                Environment.OSVersion.VersionString);

                            _socket = new System.Net.WebSockets.Managed.ClientWebSocket();
                        }

                        // Blocking with Wait or Result wraps failures in AggregateException, which
                        // is why the catch filters below inspect InnerException.
                        SystemClientWebSocket.ConnectAsync(_socket, ChannelUri, _cts.Token).Wait();

                        // A successful connection resets the retry budget, so a later drop gets
                        // the full set of delays again.
                        attempt = 0;

                        _logger.LogInformation("Established connection on {WebSocketChannelName}", Name);

                        // One 1 MiB buffer is reused for every receive; each payload is copied
                        // into a string before the next receive overwrites it.
                        var buffer = new ArraySegment<byte>(new byte[1024 * 1024]);

                        while (_socket.State == WebSocketState.Open)
                        {
                            var receiveResult = _socket.ReceiveAsync(buffer, _cts.Token).Result;

                            // A close frame from the server ends the loop without reconnecting;
                            // the finally block completes the close.
                            if (receiveResult.MessageType == WebSocketMessageType.Close)
                            {
                                _logger.LogWarning("WebSocket channel {WebSocketChannelName} received a request to close on " +
                                                   "State: {State}, " +
                                                   "CloseStatus: {CloseStatus}, " +
                                                   "CloseMessage: {CloseMessage}",
                                    Name,
                                    _socket.State, _socket.CloseStatus, _socket.CloseStatusDescription);

                                return;
                            }

                            // A message larger than the buffer arrives in several parts. It is
                            // rejected, and the exception ends the channel through the general
                            // catch as an unrecoverable failure.
                            if (!receiveResult.EndOfMessage)
                                throw new Exception("Message payload is too big. EndOfMessage flag is missing.");

                            var messageString = Encoding.UTF8.GetString(buffer.Array, 0, receiveResult.Count);

                            // Decoding and dispatch run on separate pool threads, so a slow
                            // subscriber does not hold up receiving. Handlers for consecutive
                            // messages can run concurrently or out of order.
                            ThreadPool.QueueUserWorkItem(_ => HandleMessage(messageString));
                        }
                    }
                    catch (AggregateException e) when (e.InnerException is WebSocketException wse && !e.Contains<WebException>(x => x.Status == WebExceptionStatus.RequestCanceled))
                    {
                        // Reached only for WebSocket failures that are not a cancelled request;
                        // the failed socket is dropped before a new one is created.
                        _socket.Dispose();

                        if (attempt < _settings.ReconnectionAttempts.Length)
                        {
                            var timeout = _settings.ReconnectionAttempts[attempt];

                            // Logs the inner cause when the WebSocketException wraps one.
                            var wseException = wse.InnerException ?? wse;

                            string message = wseException.Message;

                            _logger.LogWarning("WebSocket channel {WebSocketChannelName} encountered an actionable " + 
                                               "WebSocketException: {Message}. Retrying in {Timeout}ms", Name, message, timeout);

                            Thread.Sleep(timeout);
                        }
                        else
                        {
                            _logger.LogWarning(wse, "WebSocket channel {WebSocketChannelName} encountered a non-recoverable" +
                                                  " WebSocketException. Raising this exception in the main thread", Name);

                            // Out of retries: the rethrown WebSocketException is recorded as the
                            // failure by the general catch.
                            throw wse;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {

            }
            catch (AggregateException e) when (e.InnerException is TaskCanceledException || e.Contains<WebException>(x => x.Status == WebExceptionStatus.RequestCanceled))
            {

            }
            catch (Exception e)
            {
                // Cancellation, direct or wrapped in AggregateException, ends quietly above. Any
                // other exception is stored before _internalCts is cancelled, because the
                // callbacks in WaitForMessageAsync read _connectionFailedException when they run.
                _logger.LogError(e, "WebSocket channel {WebSocketChannelName} encountered an " +
                                    "unrecoverable exception. Closing the connection", Name);

                _connectionFailedException = e;

                _internalCts.Cancel();
            }
            finally
            {
                try
                {
                    _logger.LogDebug("Completing receiving messages on {WebSocketChannelName}", Name);

                    if (_socket != null)
                    {
                        // A close is only requested from the listed states, where the socket can
                        // still send one.
                        if (_socket.State == WebSocketState.Open || _socket.State == WebSocketState.Connecting || _socket.State == WebSocketState.CloseReceived)
                            _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);

                        _socket.Dispose();
                    }

                    // Cancelling _cts here, however the loop ended, makes later
                    // WaitForMessageAsync calls fail at once and cancels pending ones.
                    _cts?.Cancel();

                    _logger.LogInformation("Closed connection on {WebSocketChannelName}", Name);
                }
                finally
                {
                    // The nested finally raises OnChannelClosed even if logging or closing the
                    // socket throws.
                    OnChannelClosed?.Invoke();
                }
            }
        }

        private void HandleMessage(string messageString)
        {
            object messageObject;
            try
            {
                var jObject = JObject.Parse(messageString);

                // A message that names its type in "action" instead of "$type" gets it moved into a
                // leading "$type", where the serializer reads it.
                if (!jObject.ContainsKey("$type")) 
                {
                    var jActionObject = jObject.SelectToken("action");
                    if(jActionObject != null)
                    {
                        jObject.AddFirst(new JProperty("$type", jActionObject));
                        jObject.Remove("action");
                    }
                }

                messageObject = jObject.ToObject<object>(_settings.Serializer);

                _logger.LogDebug("WebSocket channel {WebSocketChannelName} received message {ReceivedMessage}", Name, messageString.Trim(' ', '\r', '\n'));
            }
            catch (JsonReaderException) when (!messageString.TrimStart(' ').StartsWith("{"))
            {
                // Text that does not start with "{" only gets a warning; malformed JSON that does
                // start with "{" is logged as an error by the next catch.
                _logger.LogWarning("Serialiser have received invalid message {Message}.", messageString.Trim(' ', '\r', '\n'));
                return;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Exception while handling a message {ReceivedMessage}", messageString.Trim(' ', '\r', '\n'));
                return;
            }

            // The lookup uses the exact runtime type, so a subscription to a base type or an
            // interface does not receive derived messages.
            Subscription[] handlers = null;
            lock (_subscriptions)
                if (_subscriptions.TryGetValue(messageObject.GetType(), out var typeSubscriptions))
                    handlers = typeSubscriptions.ToArray();
            if (handlers != null)
            {
                // Copying under the lock lets a callback dispose its own subscription, as
                // WaitForMessageAsync does, during dispatch.
                foreach (var subscription in handlers)
                    try
                    {
                        subscription.Callback(messageObject);
                    }
                    catch (Exception e)
                    {
                        // A throwing callback is logged and does not stop the remaining
                        // subscribers from receiving the message.
                        _logger.LogError(e, "WebSocket channel {WebSocketChannelName} encountered an exception during message callback for message of type {TypeName} by subscriber called \"{SubscriberName}\"", Name, subscription.MessageType.Name, subscription.SubscriberName);
                    }
            }
        }
    }
}
