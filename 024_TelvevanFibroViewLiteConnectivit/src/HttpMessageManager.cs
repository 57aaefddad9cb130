/*
 * Routes raw messages to callbacks registered for their message type. Listen stores a Listener
 * under its type and returns it as the handle, whose Dispose only sets a flag. Process takes the
 * same lock to prune flagged listeners and copy the list, then calls each callback outside the
 * lock. The explicit IChannelMessageProcessor.Process turns the boolean result into a JSON
 * MessageResponse.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Connectivity;

namespace Telvevan.FibroViewLite.Connectivity
{
    public class HttpMessageManager : IHttpListenerManager, IHttpMessageProcessor, IChannelMessageProcessor
    {
        private ILogger _log;
        public HttpMessageManager(ILogger log)
        {
            _log = log;
        }

        /// <summary>
        /// A registration handle: disposing it only sets IsDisposed, and it leaves the list at the
        /// next Process call for its type.
        /// </summary>
        internal class Listener : IDisposable
        {
            internal Action<Exception> OnError { get; set; }
            internal Action<object> OnMessageArrived { get; set; }
            internal bool IsDisposed { get; private set; }
            internal string MessageType { get; set; }
            public void Dispose()
            {
                IsDisposed = true;
            }
        }

        /// <summary>
        /// Guards _listenerDic and every list inside it, since both Listen and Process change them.
        /// </summary>
        private object _lockObj = new object();
        Dictionary<string, List<Listener>> _listenerDic = new Dictionary<string, List<Listener>>();
        public IDisposable Listen(string messageType, Action<object> onMessageArrived, Action<Exception> onError = null)
        {
            var ls = new Listener() { MessageType = messageType, OnMessageArrived = onMessageArrived, OnError = onError };
            lock (_lockObj)
            {
                List<Listener> list;
                // Several listeners may share one type, and each call adds a new entry, so a
                // callback registered twice is called twice.
                if (_listenerDic.TryGetValue(messageType, out list))
                    list.Add(ls);
                else
                    _listenerDic.Add(messageType, new List<Listener> { ls });
                return ls;
            }
        }

        public async Task<bool> Process(string messageType, string rawMessage)
        {
            try
            {
                List<Listener> list;
                lock (_lockObj)
                {
                    if (_listenerDic.TryGetValue(messageType, out list))
                    {
                        // Pruning happens only here. The copy lets callbacks run, or call Listen,
                        // without holding the lock.
                        list.RemoveAll(l => l.IsDisposed);
                        list = new List<Listener>(list);
                    }
                }
                if (list != null)
                {
                    foreach (var ls in list)
                    {
                        // A throwing callback gets its own OnError first. The rethrow then skips
                        // the remaining listeners, and the outer catch logs the error and returns
                        // false.
                        try
                        {
                            ls.OnMessageArrived?.Invoke(rawMessage);
                        }
                        catch (Exception e)
                        {
                            ls?.OnError?.Invoke(e);
                            throw;
                        }

                    }
                    // True means a list exists for the type, even if pruning left it empty.
                    return true;
                }
                return await Task.FromResult(false);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return false;
            }

        }

        /// <summary>
        /// The same delivery for callers that resolve IChannelMessageProcessor (the server's
        /// controllers and services): false becomes an error response.
        /// </summary>
        async Task<MessageResponse> IChannelMessageProcessor.Process(string messageType, string rawMessage)
        {
            return await Process(messageType, rawMessage)
                ? MessageResponse.Create(true, null, ContentTypes.Json)
                : MessageResponse.CreateError($"no listener took the message of type {messageType}.", false, null, ContentTypes.Json);
        }
    }
}
