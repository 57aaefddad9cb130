/*
 * Runs an MLLP socket server on the configured port and feeds each received message into the
 * channel as an HL7v2 JobMessage. Process later turns that raw HL7 text into message data by way
 * of JSON. Start loads the ACK template, builds and binds the server and subscribes to its message
 * event. Stop unhooks and disposes the server and clears the field, so Start can run again.
 */
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;
using Telvevan.FibroViewLite.Connectivity.Tasks.MLLP;
using HL7Plugins;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Telvevan.FibroViewLite.Connectivity.Model;

namespace Telvevan.FibroViewLite.Connectivity.Listeners
{
    public class MLLPListener : IInBoundListener
    {
        private MLLPSocketServer _server;
        private ChannelContext _context;
        private Core.ILogger _logger;

        public string Name => "InBound.MLLPListener";

        public InBoundMethod Type => InBoundMethod.MLLP;

        public MLLPConnectionSetting Setting { get; }

        public MLLPListener(MLLPConnectionSetting setting)
        {
            this.Setting = setting ?? throw new ArgumentNullException(nameof(setting));
        }

        public void Stop()
        {
            if (_server != null)
            {
                _server.OnMessageArrived -= this.OnMessageArrived;
                _server.Dispose();
                _server = null;
            }
        }

        /// <summary>
        /// Because Start is async void, callers cannot await it or observe its exceptions; failures
        /// are reported through the context instead.
        /// </summary>
        public async void Start(ChannelContext context)
        {
            try
            {
                _logger = context.Container.Resolve<Core.ILogger>();
                _context = context;
                var workspace = context.Container.Resolve<Core.IServerWorkspace>();
                var messageService = context.Container.Resolve<IMessageTemplateService>();

                // Without an ACK template ID the server is never created, so the channel does not
                // listen at all rather than only skipping ACKs.
                if (string.IsNullOrEmpty(this.Setting.ACKTemplateID))
                {
                    _logger.Error($"ACK Template ID is not set for channel#{context.ChannelId}, MLLP Listener will not send ACK response.");
                    return;
                }

                MessageTemplate ackTemplate = await messageService.GetById(this.Setting.ACKTemplateID);
                // Unset settings fall back here: ArchiveMessage to true and SendTimeout to 30000.
                _server = new MLLPSocketServer(this.Setting.Port, this.Setting.AutoACK, this.Setting.ArchiveMessage ?? true, this.Setting.SendTimeout ?? 30000,
                    this.Setting.ClientReceiveEncoding, workspace, this._logger, this.Setting, ackTemplate);
                _server.OnMessageArrived += OnMessageArrived;
                _server.Bind();

                _logger.Info($"{Name}: channel#{_context?.ChannelId} starts.");
                _logger.Info($"MLLP Server listen at localhost:{Setting.Port}");
            }
            catch (Exception e)
            {
                // Calling Stop after a failure unhooks and disposes a server that was created
                // before the error, for example one whose Bind failed.
                context.Error(e.ToString());
                Stop();
            }
        }

        private void OnMessageArrived(string message)
        {
            // Each ?. call does nothing until Start has stored a context.
            _context?.Info("Message Arrived:" + Environment.NewLine + message);
            _context?.EnqueueMessage(JobMessage.NewArrive(message, null, null, null, Core.Connectivity.ContentTypes.HL7v2));
            _context?.CommitLog();
        }

        public async Task Process(ChannelContext context, JobMessage message)
        {
            if (!string.IsNullOrEmpty(message.RawMessage))
            {
                switch (message.RawContentType)
                {
                    case Core.Connectivity.ContentTypes.HL7v2:
                        // The HL7 text is converted to JSON and read back as a dictionary, which
                        // replaces any Data the message already had. Other content types and an
                        // empty RawMessage leave Data as it was.
                        string json = HL7V2MessageHelper.ToJson(message.RawMessage, out var _);
                        IDictionary<string, object> dict = JsonConvert.DeserializeObject<IDictionary<string, object>>(json);
                        message.Data = new MessageData(dict);
                        break;
                    default:
                        break;
                }
            }
        }

        public void Dispose()
        {
            this._server?.Dispose();
        }
    }
}
