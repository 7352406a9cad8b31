/*
 * Pairs a message type with a callback and a subscriber name. Dispose hands the instance to the
 * removal action given at construction, so disposing the returned handle is how a subscriber stops
 * receiving messages.
 */
using System;

namespace PriteRix.WebSockets
{
    internal class Subscription : IDisposable
    {
        private readonly Action<Subscription> _unsubscribeAction;
        
        public Type MessageType => _messageType;
        public Action<object> Callback => _callback;
        public string SubscriberName => _subscriberName;
        
        private readonly Type _messageType;
        private readonly Action<object> _callback;
        private readonly string _subscriberName;
        
        public Subscription(Type messageType, Action<object> callback, Action<Subscription> unsubscribeAction, string subscriberName)
        {
            _messageType = messageType;
            _callback = callback;
            _subscriberName = subscriberName;
            _unsubscribeAction = unsubscribeAction;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // A null removal action makes Dispose do nothing.
            _unsubscribeAction?.Invoke(this);
        }
    }
}
