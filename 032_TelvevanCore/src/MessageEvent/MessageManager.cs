/*
 * Type-keyed publish and subscribe. Register stores each callback as an object-typed wrapper in a
 * set for its message type, and Unregister removes it. Send invokes every wrapper registered for
 * exactly the static type T. _wrappers maps each original delegate to its wrapper, so the same
 * callback can later be found and removed.
 */
using System;
using System.Collections.Generic;

namespace Telvevan.Core.MessageEvent
{
    public class MessageManager : Telvevan.Core.MessageEvent.IMessageManager
    {
        private readonly Dictionary<Type, HashSet<Action<object>>> _subscribers = new Dictionary<Type, HashSet<Action<object>>>();

        private readonly Dictionary<Delegate, Action<object>> _wrappers = new Dictionary<Delegate, Action<object>>();

        public void Register<T>(Action<T> callback)
        {
            if (!_subscribers.TryGetValue(typeof(T), out var subscribers))
            {
                subscribers = new HashSet<Action<object>>();
                _subscribers[typeof(T)] = subscribers;
            }
            Action<object> action;
            // Reusing the stored wrapper lets the HashSet ignore a second registration of an equal
            // delegate for the same type.
            if (callback == null || !_wrappers.TryGetValue(callback, out action))
            {
                action = new Action<object>((msg) => callback((T)msg));
                if (callback != null)
                {
                    _wrappers[callback] = action;
                }
            }
            subscribers.Add(action);
        }

        public void Unregister<T>(Action<T> callback)
        {
            if (callback != null && _subscribers.TryGetValue(typeof(T), out var subscribers) && _wrappers.TryGetValue(callback, out var action))
            {
                subscribers.Remove(action);
                _wrappers.Remove(callback);
                if (subscribers.Count == 0)
                {
                    _subscribers.Remove(typeof(T));
                }
            }
        }

        public void Send<T>(T message)
        {
            if (_subscribers.TryGetValue(typeof(T), out var subscribers))
            {
                // Iterates a copy so that handlers can Register or Unregister during Send without
                // breaking the enumeration.
                foreach (var callback in new List<Action<object>>(subscribers))
                {
                    callback(message);
                }
            }
        }
    }
}
