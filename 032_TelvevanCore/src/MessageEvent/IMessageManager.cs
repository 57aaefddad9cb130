/*
 * Declares callback registration and removal keyed by message type, plus sending a message of that
 * type.
 */
using System;

namespace Telvevan.Core.MessageEvent
{
    public interface IMessageManager
    {
          void Register<T>(Action<T> callback);
        void Unregister<T>(Action<T> callback);
        void Send<T>(T message); 
    }
}
