using System;
using System.Collections.Generic;

namespace Telvevan.Core.Presentation.Listener.Observer
{
    /// <summary>
    /// In-process publish/subscribe by key for messages of type T: Publish calls every handler
    /// registered under the same key, in the order they were registered.
    /// </summary>
    public static class SubscriberManager<T>
    {
        private static readonly object _sync = new object();
        private static readonly Dictionary<string, List<Action<T>>> _subscribers = new Dictionary<string, List<Action<T>>>();

        public static void Register(string key, Action<T> handler)
        {
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));
            lock (_sync)
            {
                if (!_subscribers.TryGetValue(key, out var list))
                    _subscribers[key] = list = new List<Action<T>>();
                list.Add(handler);
            }
        }

        public static void Publish(string key, T message)
        {
            Action<T>[] handlers;
            lock (_sync)
            {
                if (!_subscribers.TryGetValue(key, out var list))
                    return;
                handlers = list.ToArray();
            }
            foreach (var handler in handlers)
                handler(message);
        }
    }
}
