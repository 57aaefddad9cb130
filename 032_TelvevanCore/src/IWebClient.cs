/*
 * Declares an HTTP client that wraps responses in Response<T>. It offers get, post, query, delete,
 * download and upload calls, a shared timeout and JSON settings, and an event for unauthorized
 * access.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Telvevan.Core
{
    /// <summary>
    /// This interface provides a base for RESTful-based Web Clients.
    /// </summary>
    public interface IWebClient
    {
        event Action UnauthorizeAccessEvent;
        JsonSerializerSettings JsonSerializerSettings { get; set; }

        TimeSpan Timeout { get; set; }

        Task<Response<TResponse>> Get<TResponse>(string url, string token = null);


        /// <summary>
        /// Post has three overloads: typed data, prebuilt HttpContent, or an optional object that
        /// defaults to null.
        /// </summary>
        Task<Response<TResponse>> Post<TData, TResponse>(string url, TData data);
        Task<Response<TResponse>> Post<TResponse>(string url, HttpContent content);
        Task<Response<TResponse>> Post<TResponse>(string url, object data = default);

        Task<IEnumerable<TResponse>> Query<TResponse>(string url, Expression<Func<TResponse, bool>> expression);

        Task<Response<bool>> Delete(string url);

        /// <summary>
        /// Download returns a stream and accepts an optional per-call timeout, while DownloadFile
        /// returns a string.
        /// </summary>
        Task<System.IO.Stream> Download(string url, TimeSpan? timeout = null);

        Task<string> DownloadFile(string url);

        Task<Response<FtpStatusCode>> UploadFileFtp(string url, string file, string username, string password, string domain);

        Task<Response<TResponse>> UploadFile<TResponse>(string url, string filePath);
    }
}
