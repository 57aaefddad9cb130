/*
 * Registers a callback for one message type; disposing the returned handle stops later deliveries.
 */
using System;

namespace Telvevan.FibroViewLite.Connectivity
{
    public interface IHttpListenerManager
    {                                                                           
        IDisposable Listen(string messageType, Action<object> onMessageArrived, Action<Exception> onError = null);
    }
}
