/*
 * Provides a Web API controller base that wraps results in JSON envelopes, turns JSON-serialized
 * expression trees into typed predicates and writes debug-only call traces. Derived controllers
 * get their configuration and logger either directly or from a service container. The helpers log
 * through that logger, so it must be set before they run. Query JSON is read with the shared
 * serializer settings, whose binder limits which types a $type tag may name.
 */
using System;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http.Formatting;
using System.Runtime.CompilerServices;
using System.Web.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Serialize.Linq.Nodes;

namespace Telvevan.Core.ApiService
{
    public class ApiControllerBase : ApiController
    {
        protected IConfiguration _config;
        protected ILogger _log;
        protected IServiceContainer _container;

        /// <summary>
        /// TypeNameHandling.Objects makes the serializer honour $type tags on objects, so the
        /// binder below decides every concrete type created while reading a query.
        /// </summary>
        protected JsonSerializerSettings JsonSerializerSettings { get; set; } = new JsonSerializerSettings()
        {
            DateParseHandling = DateParseHandling.DateTimeOffset,
            TypeNameHandling = TypeNameHandling.Objects,
            Binder = new ExpressionNodeBinder()
        };

        protected sealed class ExpressionNodeBinder : DefaultSerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = base.BindToType(assemblyName, typeName);
                // Any type that fails to resolve or lives outside the ExpressionNode assembly is
                // refused, and the exception ends the whole deserialization.
                if (type == null || type.Assembly != typeof(ExpressionNode).Assembly)
                {
                    throw new JsonSerializationException($"Type {typeName} is not allowed.");
                }
                return type;
            }
        }

        /// <summary>
        /// This overload leaves _container null.
        /// </summary>
        public ApiControllerBase(ILogger log, IConfiguration config)
        {
            this._config = config;
            this._log = log;
        }
        public ApiControllerBase(IServiceContainer container)
        {
            this._container = container;
            this._config = _container.Resolve<IConfiguration>();
            this._log = _container.Resolve<ILogger>();
        }

        protected IHttpActionResult Error(Exception ex)
        {
            _log.Error(ex);
            // Unlike the string overloads, this envelope has no success flag.
            string msg = (ex.Message);
            return Json(new { msg });
        }

        protected IHttpActionResult Success(string msg, object data = null)
        {
            return Json(new { success = true, msg, data });
        }

        protected IHttpActionResult Error(string msg, object data = null)
        {
            // The message is sent under both msg and error, so clients reading either key see it.
            return Json(new { success = false, msg, error = msg, data });
        }

        protected IHttpActionResult Error(string msg, Exception exception, object data = null)
        {
            _log.Error(exception);
            return Json(new { success = false, msg, error = msg, data });
        }

        protected Expression<Func<T, bool>> GetExpression<T>(string json)
        {
            var node = JsonConvert.DeserializeObject<ExpressionNode>(json, JsonSerializerSettings);
            // The node must describe a single-parameter boolean lambda over T.
            Expression<Func<T, bool>> expr = node.ToExpression<Func<T, bool>>();
            _log.Debug($"Query Expression: {expr}");
            _log.Debug($"Query Content: {node}");
            return expr;
        }

        protected IHttpActionResult Xml<T>(T model)
        {
            // Always returns status 200 with the model written by the configured XML formatter.
            return Content(HttpStatusCode.OK, model, Configuration.Formatters.XmlFormatter);
        }


        /// <summary>
        /// Calls are dropped from builds without DEBUG, and CallerMemberName fills in the caller,
        /// e.g. prefix Orders from action Get logs Start calling Orders Get.
        /// </summary>
        [Conditional("DEBUG")]
        protected void LogApiCallStartWithPrefix(string prefix, string msg = "", [CallerMemberName] string memberName = "")
        {
            _log.Debug($"Start calling {prefix} {memberName}");
            if (!string.IsNullOrEmpty(msg))
            {
                _log.Debug($"Start calling {msg}");
            }
        }

        [Conditional("DEBUG")]
        protected void LogApiCallStart(string msg = "", [CallerMemberName] string memberName = "")
        {
            _log.Debug($"Start calling {memberName}");
            if (!string.IsNullOrEmpty(msg))
            {
                _log.Debug($"Start calling {msg}");
            }
        }

        [Conditional("DEBUG")]
        protected void LogApiCallEnd(string msg = "", [CallerMemberName] string memberName = "")
        {
            _log.Debug($"End calling {memberName}");
            if (!string.IsNullOrEmpty(msg))
            {
                _log.Debug($"End calling {msg}");
            }
        }
    }
}
