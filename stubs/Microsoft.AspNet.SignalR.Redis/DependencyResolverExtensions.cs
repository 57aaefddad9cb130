// Stand-in for Microsoft.AspNet.SignalR.Redis: UseRedis refuses with NotSupportedException (no Redis scale-out here;
// run one server with Server.SignalRRedis.IsEnabled false).
using System;

namespace Microsoft.AspNet.SignalR
{
    public static class RedisDependencyResolverExtensions
    {
        public static IDependencyResolver UseRedis(this IDependencyResolver resolver, string server, int port, string password, string eventKey)
        {
            throw new NotSupportedException("SignalR Redis scale-out (" + server + ":" + port + ", " + eventKey + ") is not available: the SignalR server here runs in one process.");
        }
    }
}
