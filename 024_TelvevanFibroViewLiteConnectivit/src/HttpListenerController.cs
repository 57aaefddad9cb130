/*
 * Exposes two HTTP POST entry points that hand inbound payloads to the connectivity layer. Inbound
 * turns a typed command back into JSON and passes it, keyed by the command type, to the message
 * processor taken from the service container. ChannelInbound finds a running channel by ID whose
 * inbound method is the HTTP listener and reads the raw body. It then queues or directly executes
 * that body and wraps the reply in a content type taken from configuration. Failures become error
 * results or 500 responses instead of propagating.
 */
using Telvevan.Core;
using Telvevan.Core.ApiService;
using Telvevan.Core.Connectivity;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;

namespace Telvevan.FibroViewLite.Connectivity
{
    public class HttpListenerController : ApiControllerBase
    {
        private IServiceContainer _container;
        private IChannelMessageProcessor _processor;
        private IConnectivityManager _channelManager;
        
        public class Result
        {
            public bool IsSuccess { get; set; }

            public string Error { get; set; }
        }

        private readonly string _respContentType;

        private readonly MediaTypeHeaderValue _respMediaTypeHeader;

        /// <summary>
        /// Both collaborators are resolved once, at construction, so the container must already
        /// hold registrations for IChannelMessageProcessor and IConnectivityManager.
        /// </summary>
        public HttpListenerController(ILogger log, IConfiguration config, IServiceContainer container) : base(log, config)
        {
            _container = container;
            _processor = _container.Resolve<IChannelMessageProcessor>();
            _channelManager = _container.Resolve<IConnectivityManager>();
            _respContentType = _config.GetStringValue("Connectivity.HttpListenerResponseContentTypeHeader");
            // TryParse leaves the header null, without throwing, when the configured value is
            // missing or cannot be parsed.
            MediaTypeHeaderValue.TryParse(_respContentType, out _respMediaTypeHeader);
        }

        [HttpPost]
        public async Task<IHttpActionResult> Inbound([FromBody] FsConnectCommand command)
        {
            try
            {
                _log.Debug($"HttpListener Inbound [{command}]");
                var result = await _processor.Process(command.Type.ToString(), JsonConvert.SerializeObject(command));
                // A null result from the processor is reported as false, not as an error.
                return Json(result?.IsSuccess ?? false);
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        [HttpPost]
        public async Task<HttpResponseMessage> ChannelInbound(int channelId)
        {
            var response = new HttpResponseMessage();
            try
            {
                _log.Debug($"HttpListener ChannelInbound [{channelId}]");
                // If GetRunningChannels yields null, nothing matches and the request falls to the
                // 404 branch.
                IChannel execChannel = _channelManager.GetRunningChannels()?.FirstOrDefault(c => c.ID == channelId && c.InBound.Type == InBoundMethod.HttpListener);
                if (execChannel != null)
                {
                    string request = await Request.Content.ReadAsStringAsync();
                    // The request's Content-Type tells the channel how to treat the body, and a
                    // missing header maps to plain text.
                    var resContentType = ResolveContentType(Request.Content.Headers.ContentType);
                    if (execChannel.MessageProcessType == MessageProcessType.Queue)
                    {
                        MessageResponse result = await execChannel.EnqueueMessage(JobMessage.NewArrive(request, null, null,null, resContentType));
                        // Queued replies take the Xml configuration entry, because the mediaType
                        // argument defaults to it.
                        response.Content = StringContent(result?.Response?.ToString());
                    }
                    else if (execChannel.MessageProcessType == MessageProcessType.Direct)
                    {
                        MessageResponse result = await execChannel.Execute(request,new MessageData(), resContentType);
                        // Direct execution uses the name of the result's own content type to build
                        // the key. For example, Json selects
                        // Connectivity.HttpListenerResponseContentTypeHeaders.Json.
                        response.Content = StringContent(result?.Response?.ToString(), result.ContentType.ToString());
                    }
                    else
                    {
                        response.StatusCode = HttpStatusCode.InternalServerError;
                        response.Content = new StringContent($"{execChannel.MessageProcessType} not supported.");
                    }
                }
                else
                {
                    response.StatusCode = HttpStatusCode.NotFound;
                    response.Content = new StringContent($"Channel is not found or not running.");
                }
                
            }
            catch (Exception e)
            {
                _log.Error(e);
                response.StatusCode = HttpStatusCode.InternalServerError;
                response.Content = new StringContent(e.Message.ToString());
            }

            return response;
        }

        /// <summary>
        /// Looks up the header under the media type name and builds UTF-8 content from the parsed
        /// media type alone, dropping any parameters in the configured value. A null body becomes
        /// empty. A key that yields nothing parsable throws NotSupportedException, and the caller's
        /// catch turns that into a 500 carrying the message.
        /// </summary>
        private StringContent StringContent(string content, string mediaType = "Xml")
        {
            string respContentType = _config.GetStringValue("Connectivity.HttpListenerResponseContentTypeHeaders." + mediaType);
            if (!string.IsNullOrEmpty(mediaType) && MediaTypeHeaderValue.TryParse(respContentType, out MediaTypeHeaderValue mediaTypeHeaderValue))
            {
                return new StringContent(content ?? string.Empty, Encoding.UTF8, mediaTypeHeaderValue.MediaType);
            }

            throw new NotSupportedException("mediaType not supported");
        }

        /// <summary>
        /// Compares the bare media type as an exact string. Parameters are already parsed off, so
        /// text/xml with a charset still gives Xml, and anything unlisted, including no header,
        /// gives TextPlain.
        /// </summary>
        private static ContentTypes ResolveContentType(MediaTypeHeaderValue type)
        {
            switch (type?.MediaType)
            {
                case "application/xml":
                case "text/xml":
                case "application/soap+xml":
                case "xml":
                    return ContentTypes.Xml;

                case "text/json":
                case "application/json":
                case "json":
                    return ContentTypes.Json;

                default:
                    return ContentTypes.TextPlain;
            }
        }
    }
}
