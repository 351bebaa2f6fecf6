/*
 * Routes application messages to handlers by type. Subscribe stores each handler in a list keyed
 * by the message's compile-time type, and Publish calls the handlers in that list in subscription
 * order on the publishing thread. One shared instance is exposed through Instance. Each list is
 * locked while it is changed or copied, so subscriptions may change from other threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Slf;

namespace DraraRia.Events
{
    public class EventAggregator : IEventAggregator
    {
        private readonly ConcurrentDictionary<Type, List<object>> subscriptions = new ConcurrentDictionary<Type, List<object>>();

        private static readonly IEventAggregator instance = new EventAggregator();

        static readonly ILogger log = LoggerService.GetLogger();

        public static IEventAggregator Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Matching uses typeof(T), the static type at the call, so a message typed as
        /// IApplicationEvent reaches only handlers subscribed to that interface. A throwing handler
        /// stops delivery to the handlers after it.
        /// </summary>
        public void Publish<T>(T message) where T : IApplicationEvent
        {
            log.Info("Publishing event {0}", message.ToString());

            List<object> messageSubscribers = null;

            if (this.subscriptions.TryGetValue(typeof(T), out messageSubscribers))
            {
                // Works on a snapshot, taken under the list's lock, so handlers can subscribe or
                // unsubscribe while a message is delivered.
                object[] handlers;
                lock (messageSubscribers)
                {
                    handlers = messageSubscribers.ToArray();
                }
                foreach (var action in handlers)
                {
                    var messageHandler = (Action<T>)action;
                    messageHandler(message);
                }
            }
        }

        public void Subscribe<T>(Action<T> action) where T : IApplicationEvent
        {
            // GetOrAdd creates the list on first use; subscribing the same delegate twice adds it
            // twice, and it is then called twice.
            var messageSubscribers = this.subscriptions.GetOrAdd(typeof(T), t => new List<object>());

            lock (messageSubscribers)
            {
                messageSubscribers.Add(action);
            }
        }

        public void Unsubscribe<T>(Action<T> action) where T : IApplicationEvent
        {
            List<object> messageHandlers = null;

            if (this.subscriptions.TryGetValue(typeof(T), out messageHandlers))
            {
                lock (messageHandlers)
                {
                    // Remove uses delegate equality and takes out one occurrence, so the caller
                    // must pass the delegate it subscribed; a new lambda with the same body does
                    // not match.
                    messageHandlers.Remove(action);
                }
            }
        }

        /// <summary>
        /// Drops the handlers for every type; later Subscribe calls start new lists.
        /// </summary>
        public void Dispose()
        {
            subscriptions.Clear();
        }

    }
}
