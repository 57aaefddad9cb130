/*
 * Describes one HTTP request and how its result is handled: the target and verb, authentication,
 * parameters, headers and body, and then an assertion script, a path for enumerating results, an
 * id expression and optional file logging.
 */
using System.Collections.Generic;
using Telvevan.Core.Connectivity;

namespace Telvevan.FibroViewLite.Connectivity.Model
{
    public class HttpSetting
    {
        public string Url { get; set; }
        public HttpVerbs Verb { get; set; }

        /// <summary>
        /// This is nullable, so null means no timeout was configured.
        /// </summary>
        public int? Timeout { get; set; }

        public int Interval { get; set; }

        public HttpAuthTypes AuthType { get; set; }
        public string AuthUserName { get; set; }
        public string AuthPassword { get; set; }
        public string AuthToken { get; set; }

        public IDictionary<string, string> Parameters { get; set; }
        public IDictionary<string, string> Headers { get; set; }
        public ContentTypes ContentType { get; set; }
        public string ContentText { get; set; }
        public IDictionary<string, string> ContentForms { get; set; }
        public string AssertScript { get; set; }
        public string CookieHeader { get; set; }
        public string EnumerateResultByPath { get; set; }
        public bool DecodeXmlResult { get; set; }
        public string IdExpression { get; set; }

        public bool EnableFileLogging { get; set; }

        public string FileLoggingPath { get; set; }

        /// <summary>
        /// This defaults to false until it is set.
        /// </summary>
        public bool IsESCloud { get; set; } = false;
    }
}
