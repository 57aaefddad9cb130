/*
 * Declares a per-type message subscription that is cancelled by disposing the returned handle, and
 * per-type processor registration.
 */
using System;

namespace Telvevan.Core.Connectivity
{
    public interface IHttpListenerManager
    {
        IDisposable Listen(string messageType, Action<object> onMessageArrived, Action<Exception> onError = null, bool breakOnError = false);

        void RegisterProcessor(string messageType, IMessageProcessor messageProcessor);
    }
}
