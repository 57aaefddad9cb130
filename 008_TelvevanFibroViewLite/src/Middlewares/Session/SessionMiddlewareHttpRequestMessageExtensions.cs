/*
 * Lets Web API code read and change the current request's session through its OWIN context. Each
 * helper fetches the SessionContext that the session middleware stored in the OWIN environment and
 * forwards the call to it. These helpers therefore depend on that middleware having run earlier in
 * the pipeline for the request.
 */
using System.Net.Http;

namespace Telvevan.FibroViewLite.Middlewares.Session
{
    public static class SessionMiddlewareHttpRequestMessageExtensions
    {
        public static object GetSessionProperty(this HttpRequestMessage request, string key)
        {
            return request.GetSessionContext().Get(key);
        }

        public static T GetSessionProperty<T>(this HttpRequestMessage request, string key)
        {
            return request.GetSessionContext().Get<T>(key);
        }

        public static void SetSessionProperty(this HttpRequestMessage request, string key, object value)
        {
            request.GetSessionContext().AddOrUpdate(key, value);
        }

        public static void DeleteSessionProperty(this HttpRequestMessage request, string key)
        {
            request.GetSessionContext().Delete(key);
        }

        public static void ClearSession(this HttpRequestMessage request)
        {
            request.GetSessionContext().Clear();
        }

        public static SessionContext GetSessionContext(this HttpRequestMessage request)
        {
            return request.GetOwinContext().GetSessionContext();
        }
    }
}
