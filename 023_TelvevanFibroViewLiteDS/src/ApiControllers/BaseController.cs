/*
 * Base class for the service's Web API controllers. The constructor pulls a logger, a data-context
 * provider and a db context from the service container. Derived actions then use the helpers to
 * find the calling device, read and write XML, shape responses and rebuild query predicates from
 * JSON. The device is looked up from the Telvevan-Token header and cached on the controller
 * instance. Xml, Json and both Error overloads answer with HTTP 200; ServerErrorContent answers
 * with 500.
 */
using Telvevan.Core;
using Telvevan.Core.Modularity;
using Telvevan.FibroViewLite.DS.Dtos;
using Telvevan.FibroViewLite.DS.Entities;
using Telvevan.FibroViewLite.DS.Repository;
using Telvevan.FibroViewLite.DS.Services;
using LinqToDB;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Serialize.Linq.Interfaces;
using Serialize.Linq.Nodes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http.Formatting;
using System.Text;
using System.Web.Http;
using System.Web.Http.Results;
using System.Xml;
using System.Xml.Serialization;

namespace Telvevan.FibroViewLite.DS.ApiControllers
{
    public class BaseController : ApiController
    {
        protected ILogger _log;
        protected IDbContext dbContext;
        protected IServiceContainer serviceContainer;
        protected IDataContextProvider dbProvider;
        /// <summary>
        /// Used by GetExpression. TypeNameHandling.Objects makes Json.NET follow the $type name on
        /// each object, and ExpressionNodeBinder limits what those names may resolve to.
        /// DateTimeOffset parsing keeps the offsets in date values.
        /// </summary>
        protected JsonSerializerSettings JsonSerializerSettings { get; set; } = new JsonSerializerSettings()
        {
            DateParseHandling = DateParseHandling.DateTimeOffset,
            TypeNameHandling = TypeNameHandling.Objects,
            SerializationBinder = new ExpressionNodeBinder()
        };

        /// <summary>
        /// Resolves each $type through the default binder, then throws JsonSerializationException
        /// for any type outside the assembly and namespace of ExpressionNode, which stops the whole
        /// deserialization. Nested node objects are checked the same way.
        /// </summary>
        private class ExpressionNodeBinder : DefaultSerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                var type = base.BindToType(assemblyName, typeName);
                if (type.Assembly != typeof(ExpressionNode).Assembly || type.Namespace != typeof(ExpressionNode).Namespace)
                    throw new JsonSerializationException($"Type '{typeName}' is not allowed.");
                return type;
            }
        }


        /// <summary>
        /// dbProvider must be resolved before Device is read, because Device opens its connection
        /// through it.
        /// </summary>
        public BaseController(IServiceContainer serviceContainer)
        {
            this.serviceContainer = serviceContainer;
            this._log = serviceContainer.Resolve<ILogger>();
            this.dbProvider = serviceContainer.Resolve<IDataContextProvider>();
            this.dbContext = serviceContainer.Resolve<IDbContext>();
        }

        Device _device = null;

        /// <summary>
        /// 设备信息
        /// </summary>
        protected Device Device
        {
            // Takes the first Telvevan-Token header value and looks it up on a connection from
            // dbProvider, which is disposed right after. If that finds nothing, the result of
            // DeviceService.Instance.GetDeviceByToken is returned without being cached, so each
            // later read repeats both lookups.
            get
            {

                if (_device != null)
                    return _device;

                IEnumerable<string> tokens = new List<string>();

                if (Request.Headers.TryGetValues("Telvevan-Token", out tokens))
                {
                    var token = tokens.FirstOrDefault();
                    if (token != null)
                    {

                        using (var db = dbProvider.GetDb())
                        {
                            _device = db.GetDeviceByToken(token);
                        }
                    }
                }

                if (_device == null)
                    return DeviceService.Instance.GetDeviceByToken(tokens?.FirstOrDefault());

                return _device;
            }
        }

        /// <summary>
        /// 反序列化内容为相应Xml类型的数据
        /// </summary>
        /// <typeparam name="T">数据类型</typeparam>
        /// <param name="xml">XML字符串</param>
        /// <returns>创建与xml相应的新的<typeparamref name="T"/>类型的对象。</returns>
        public T DeserializeFromXml<T>(string xml)
        {
            // Builds a new XmlSerializer for T on each call. The XML root name and namespace must
            // match T's XmlRoot, or Deserialize throws InvalidOperationException.
            using (StringReader sr = new StringReader(xml))
            {
                var serializer = new XmlSerializer(typeof(T));
                return (T)serializer.Deserialize(sr);
            }
        }

        /// <summary>
        /// 将T类型的内容，序列化为字符串
        /// </summary>
        /// <typeparam name="T">输出类型</typeparam>
        /// <param name="instance">输入实体对象</param>
        /// <returns>序列化后的字符串</returns>
        public string SerializeToXml<T>(T instance)
        {
            using (var buffer = new System.IO.MemoryStream())
            {
                var xs = new XmlSerializer(typeof(T));
                xs.Serialize(buffer, instance);

                return Encoding.UTF8.GetString(buffer.ToArray());
            }
        }

        /// <summary>
        /// error mdg
        /// </summary>
        protected IHttpActionResult ServerErrorContent(string error)
        {
            // The body is the raw error text.
            return Content(HttpStatusCode.InternalServerError, error);
        }

        /// <summary>
        /// 输出xml
        /// </summary>
        protected IHttpActionResult Xml<T>(T model)
        {
            // Content with an explicit formatter skips content negotiation, so the body is XML
            // whatever the Accept header asks for.
            return Content(HttpStatusCode.OK, model, Configuration.Formatters.XmlFormatter);
        }

        /// <summary>
        /// Uses the configured JsonFormatter, so the JsonSerializerSettings above do not apply to
        /// responses.
        /// </summary>
        protected IHttpActionResult Json<T>(T model)
        {
            return Content(HttpStatusCode.OK, model, Configuration.Formatters.JsonFormatter);
        }

        /// <summary>
        /// Logs the whole exception but sends only its message, without the Success flag that the
        /// string overload includes.
        /// </summary>
        protected IHttpActionResult Error(Exception ex)
        {
            _log.Error(ex);
            var msg = ex.Message;
            return Json(new
            {
                Msg = msg
            });
        }

        /// <summary>
        /// Example: Error("NotFound") logs NotFound and returns Success false, ResultCode and Msg
        /// both "NotFound" and content null, with status 200.
        /// </summary>
        protected IHttpActionResult Error(string msg, object data = null)
        {
            _log.Error(msg);
            return Json(new
            {
                Success = false,
                ResultCode = msg,
                Msg = msg,
                content = data
            });
        }


        /// <summary>
        /// Rebuilds the node tree under the restricted binder and converts it into a predicate over
        /// T. Both the expression and the node tree are logged at debug level.
        /// </summary>
        protected Expression<Func<T, bool>> GetExpression<T>(string json)
        {
            var expressionNode = JsonConvert.DeserializeObject<ExpressionNode>(json, JsonSerializerSettings);

            var expression = expressionNode.ToExpression<Func<T, bool>>();

            _log.Debug($"Query Expression: {expression}");
            _log.Debug($"Query Content: {expressionNode}");
            return expression;
        }

    }
}
