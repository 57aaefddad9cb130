/*
 * Base Web API controller that gives derived controllers a database context, logger and
 * configuration, shapes their JSON replies, and turns a JSON-serialized expression tree into a
 * predicate. GetExpression runs EnsureExpressionNodeTypes over the raw text before deserializing,
 * so every "$type" is checked before any object is built.
 */
using Telvevan.Core;
using Telvevan.FibroViewLite.Service;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serialize.Linq.Nodes;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Http;

namespace Telvevan.FibroViewLite.Controllers
{
    public class ApiControllerBase : ApiController
    {
        protected IConfiguration _config;
        protected IDbContext _dbContext;
        protected ILog _log;
        /// <summary>
        /// Objects makes the serializer read each "$type" to choose the concrete node class, and
        /// DateTimeOffset keeps the offset on dates in the JSON.
        /// </summary>
        protected JsonSerializerSettings JsonSerializerSettings { get; set; } = new JsonSerializerSettings() { DateParseHandling = DateParseHandling.DateTimeOffset, TypeNameHandling = TypeNameHandling.Objects };

        public ApiControllerBase(IDbContext dbCxt, ILog log, IConfiguration config)
        {
            _dbContext = dbCxt;
            _config = config;
            _log = log;
        }

        /// <summary>
        /// Unlike the other helpers, this reply has only ErrorMessage and no success flag.
        /// </summary>
        protected IHttpActionResult Error(Exception ex)
        {
            _log.Error(ex);
            var message = ex.Message;
            return Json(new { ErrorMessage = message });
        }

        protected IHttpActionResult Success(string msg, object data = null)
        {
            return Json(new { success = true, message = msg, data = data });
        }

        /// <summary>
        /// The same text goes out as both message and exception.
        /// </summary>
        protected IHttpActionResult Error(string msg, object data = null)
        {
            return Json(new { success = false, message = msg, exception = msg, data = data });
        }

        protected IHttpActionResult Error(string msg, Exception exception, object data = null)
        {
            _log.Error(exception);
            return Json(new { success = false, message = msg, exception = msg, data = data });
        }

        protected Expression<Func<T, bool>> GetExpression<T>(string json)
        {
            EnsureExpressionNodeTypes(json);
            var node = JsonConvert.DeserializeObject<ExpressionNode>(json, this.JsonSerializerSettings);

            // Converts the checked node tree into a predicate over T.
            var expression = node.ToExpression<Func<T, bool>>();
            _log.Info($"Query Expression: {expression}");
            _log.Debug($"Query Content: {node}");
            return expression;
        }

        private static void EnsureExpressionNodeTypes(string json)
        {
            var root = JToken.Parse(json) as JContainer;
            // A scalar root holds no "$type" properties, so there is nothing to check.
            if (root == null)
                return;

            var nodeAssembly = typeof(ExpressionNode).Assembly;
            var assemblyName = nodeAssembly.GetName().Name;
            foreach (var property in root.Descendants().OfType<JProperty>().Where(p => p.Name == "$type"))
            {
                var typeName = property.Value.Type == JTokenType.String ? (string)property.Value : null;
                var parts = typeName?.Split(',');
                // Each "$type" must be a string of exactly "TypeName, AssemblyName", naming a type
                // that exists in ExpressionNode's assembly. For example, "X, Asm, Version=1"
                // splits into three parts and is rejected, and so is a non-string value.
                if (parts == null || parts.Length != 2 || parts[1].Trim() != assemblyName || nodeAssembly.GetType(parts[0].Trim(), false) == null)
                    throw new JsonSerializationException($"Type '{typeName}' is not allowed in a query expression.");
            }
        }
    }
}
