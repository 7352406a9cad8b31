/*
 * Contract for a named WebSocket channel that hands typed WsMessage objects to subscribers or to
 * one awaited call, and is disposable.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Eft.Launcher.Services.BackendService.WebSocket.Messages;

namespace Eft.Launcher.Services.BackendService.WebSocket
{
  public interface IWebSocketChannel : IDisposable
  {
    string Name { get; }

    Uri ChannelUri { get; }

    /// <summary>
    /// If no subscriberName is passed, the compiler fills in the calling member's name through
    /// CallerMemberName.
    /// </summary>
    IDisposable Subscribe<TMessage>(Action<TMessage> onMessageReceived, [CallerMemberName]string subscriberName = "anonymous") where TMessage : WsMessage;

    Task<TMessage> WaitForMessage<TMessage>(CancellationToken cancellationToken = default) where TMessage : WsMessage;
  }
}
