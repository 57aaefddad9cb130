/*
 * Keeps one process-wide registry of message handlers keyed by Id, exposed through the Current
 * instance. The dictionary is static, so every caller shares the same entries. Registration
 * rejects blank or duplicate ids, while the generic Add removes any existing entry first so that
 * it replaces it.
 */
namespace Telvevan.FsConnect.OpenAPI.Connectivity
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;


    public sealed class MessageHandlerManager : IMessageHandlerManager
    {
        private static readonly MessageHandlerManager _current;

        /// <summary>
        /// Keyed by handler Id with the default string comparer, so lookups are case-sensitive.
        /// </summary>
        private static readonly ConcurrentDictionary<string, IMessageHandler> _handlers;

        static MessageHandlerManager()
        {
            _current = new MessageHandlerManager();
            _handlers = new ConcurrentDictionary<string, IMessageHandler>();
        }

        private MessageHandlerManager()
        {
        }

        public static IMessageHandlerManager Current { get { return _current; } }

        public void Add(IMessageHandler handler)
        {
            if (handler == null)
            {
                throw new ArgumentNullException("handler");
            }

            if (string.IsNullOrWhiteSpace(handler.Id))
            {
                throw new ArgumentException("handler.Id is null or empty or only whitespace.");
            }

            // A second handler with the same Id throws here; the generic Add is the way to replace
            // one.
            if (_handlers.ContainsKey(handler.Id))
            {
                throw new ArgumentException("handler.Id is already existed.");
            }

            _handlers.TryAdd(handler.Id, handler);
        }

        public void Remove(IMessageHandler handler)
        {
            if (handler == null)
            {
                throw new ArgumentNullException("handler");
            }

            if (string.IsNullOrWhiteSpace(handler.Id))
            {
                throw new ArgumentException("handler.Id is null or empty or only whitespace.");
            }

            // Removes whatever is stored under that Id, even a different instance; an unknown Id
            // is ignored.
            _handlers.TryRemove(handler.Id, out handler);
        }

        public IMessageHandler Get(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentException("id is null or empty or only whitespace.");
            }

            IMessageHandler handler;

            if (_handlers.TryGetValue(id, out handler))
            {
                return handler;
            }

            // Unknown ids return null rather than throwing.
            return null;
        }

        public IEnumerable<IMessageHandler> GetAll()
        {
            // Returns a snapshot sorted by DisplayName; handlers added or removed later do not
            // appear in it.
            return _handlers.Values.OrderBy(h => h.DisplayName).ToList().AsReadOnly();
        }

        public void Add<TMessageHandler>() where TMessageHandler : IMessageHandler, new()
        {
            TMessageHandler handler = new TMessageHandler();

            // Clearing the id first lets the following Add succeed; a blank Id throws here before
            // anything changes.
            Remove(handler);
            Add(handler);
        }
    }
}
