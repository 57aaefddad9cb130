/*
 * Captures a completed HTTP exchange: the status, headers and raw text, an optional parsed form,
 * the request that produced it, cookies and the elapsed time in milliseconds. IsSuccessStatusCode
 * is a stored value, not computed, so it matches StatusCode only if the code that fills it sets
 * both.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Telvevan.FibroViewLite.Connectivity.Model
{
    public class HttpResponse
    {
        public string Version { get; set; }
        public string RawContent { get; set; }
        public object StructContent { get; set; }
        public HttpHeaders ContentHeaders { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public bool IsSuccessStatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        public HttpHeaders Headers { get; set; }
        public string CookieHeader { get; set; }
        public Uri RequestUri { get; set; }
        public string RequestMethod { get; set; }
        public string RequestVersion { get; set; }
        public HttpHeaders RequestHeaders { get; set; }
        public double TimeCostMilliseconds { get; set; }
    }
}
