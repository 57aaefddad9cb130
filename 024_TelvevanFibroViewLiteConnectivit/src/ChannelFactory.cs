/*
 * Builds runnable channels from stored channel definitions. CreateChannel picks a real job queue,
 * or a mock queue for test runs. It builds the inbound listener and the outbound processor from
 * the definition's InBound and OutBound settings, copies the other definition fields onto the
 * channel, then points the queue back at the channel. Each listener or processor is chosen by a
 * switch on its method type. Its JSON settings text becomes a typed setting object through
 * GetSetting, and all parsing shares one serializer configuration built in the constructor.
 */
using System;
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Connectivity.Listeners;
using Telvevan.FibroViewLite.Connectivity.Model;
using Telvevan.FibroViewLite.Connectivity.Processors;
using Newtonsoft.Json;

namespace Telvevan.FibroViewLite.Connectivity
{
    public class ChannelFactory
    {
        private readonly IServiceContainer _container;
        /// <summary>
        /// Used for every setting deserialization. TypeNameHandling.Auto makes Newtonsoft read a
        /// "$type" property in the settings JSON to pick the concrete type for members whose
        /// declared type differs from the value's type.
        /// </summary>
        private readonly JsonSerializerSettings _jsonSerializerSettings;
        private IConfiguration _configuration;
        private IMessageHubProxy _hubProxy;

        public ChannelFactory(IServiceContainer container, IMessageHubProxy proxy)
        {
            _container = container;
            _hubProxy = proxy;
            // Resolved once here and passed to the Dicom listener and the Dicom reporter; the
            // ESCloud publisher gets its configuration from the container separately.
            this._configuration = container.Resolve<IConfiguration>();
            _jsonSerializerSettings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto
            };
        }

        public IChannel CreateChannel(ChannelInstance channelInstance)
        {
            // Shorthand for a production channel: passing false selects the real JobQueue.
            return this.CreateChannel(channelInstance, false);

        }


        /// <summary>
        /// channelInstance and its InBound and OutBound must be non-null: the listener and
        /// processor are built from them, and their ExecutionDelay values are copied onto the
        /// channel. A settings parse error from either factory method propagates out before any
        /// channel is constructed.
        /// </summary>
        public IChannel CreateChannel(ChannelInstance channelInstance,bool forTestRun)
        {
            IJobQueue queue = null;
            // Test runs get a MockQueue instead of a JobQueue; the listener, processor and every
            // copied field are built the same way in both cases.
            if (forTestRun == false)
                queue = new JobQueue();
            else
                queue = new MockQueue();
            /**
             *  Creates a channel object
             */
            Channel channel = new Channel(_container, queue,
                    CreateInBoundListener(channelInstance.InBound),
                    CreateOutBoundProcessor(channelInstance.OutBound),
                    this._hubProxy)
            {
                ID = channelInstance.ID,
                Name = channelInstance.Name,
                Status = channelInstance.Status,
                InBoundExecutionDelay = channelInstance.InBound.ExecutionDelay,
                OutBoundExecutionDelay = channelInstance.OutBound.ExecutionDelay,
                Script = channelInstance.Script,
                MessageProcessType = channelInstance.MessageProcessType,
                ResponseTemplate = channelInstance.ResponseTemplate,
                ErrorResponseTemplate = channelInstance.ErrorResponseTemplate,
                ResponseTemplateID = channelInstance.ResponseTemplateID,
                ErrorResponseTemplateID = channelInstance.ErrorResponseTemplateID,
                PreInBoundScript = channelInstance.PreInBoundScript,
                PostOutBoundScript = channelInstance.PostOutBoundScript,
                SupportPatientSearch = channelInstance.SupportPatientSearch,
                EnableDetailLog = channelInstance.EnableDetailLog,
                MessageProcessTimeoutInSeconds = channelInstance.MessageProcessTimeoutInSeconds
            };

            // The queue and the channel refer to each other. The channel takes the queue in its
            // constructor, so the queue's back-reference can only be assigned once the channel
            // exists.
            queue.Channel = channel;

            return channel;
        }

        public IInBoundListener CreateInBoundListener(InBoundSetting inBound)
        {
            // Each inbound method maps to one listener type and one setting type parsed from
            // inBound.Content; empty Content yields that setting type with its default values.
            switch(inBound.Type)
            {
                case InBoundMethod.None:
                    {
                        // No settings are read here; the same NoOperation type also serves as the
                        // outbound processor for OutBoundMethod.None.
                        return new NoOperation();
                    }
                case InBoundMethod.DbPolling:
                    {
                        var dbsetting = GetSetting<DbConnectionSetting>(inBound.Content);
                        return new DbPollingListener(dbsetting);
                    }
                case InBoundMethod.HttpPolling:
                    {
                        var httpsetting = GetSetting<HttpSetting>(inBound.Content);
                        return new HttpPollingListener(httpsetting);
                    }
                case InBoundMethod.FileSystemListener:
                // FileSystemListener and HL7File share a case, so both parse the same setting
                // shape and get the same listener class.
                case InBoundMethod.HL7File:
                    {
                        var fileSetting = GetSetting<FileSystemListenerSetting>(inBound.Content);
                        return new FileSystemListener(fileSetting);
                    }
                case InBoundMethod.IbmMq:
                    {
                        var mqSetting = GetSetting<IbmMqConnectionSetting>(inBound.Content);
                        return new IbmMqSubscriber(mqSetting);
                    }
                case InBoundMethod.IBMMQ_New:
                    {
                        var mqSetting = GetSetting<IBMMQSetting>(inBound.Content);
                        return new IBMMQ_NewListener(mqSetting);
                    }
                case InBoundMethod.FsConnect:
                    {
                        var fscSetting = GetSetting<FsConnectCommandListenerSetting>(inBound.Content);
                        return new FsConnectCommandListener(_container, fscSetting);
                    }
                case InBoundMethod.Dicom:
                    {
                        var dicomSetting = GetSetting<DicomSetting>(inBound.Content);
                        // Besides its settings, the DICOM listener receives the cached
                        // configuration and an IServerWorkspace resolved from the container on
                        // every call.
                        return new DicomWorkListListener(dicomSetting, _configuration, _container.Resolve<IServerWorkspace>());
                    }
                case InBoundMethod.INBOUND:
                    {
                        var inboundsetting = GetSetting<HttpListenerSetting>(inBound.Content);
                        return new HttpInboundListener(inboundsetting); 
                    }
                case InBoundMethod.MLLP:
                    {
                        var mllpsetting = GetSetting<MLLPConnectionSetting>(inBound.Content);
                        return new MLLPListener(mllpsetting);
                    }
                case InBoundMethod.ESCloud:
                    {
                        var escloudsetting = GetSetting<ESCloudWorklistSettings>(inBound.Content);
                        return new ESCloudWorklistListener(escloudsetting);
                    }
                case InBoundMethod.ClientSideUI:
                    {
                        // Like None, this case reads no settings, so inBound.Content is ignored.
                        return new ClientSideUIListener();
                    }
                default:
                    {
                        // Any enum value without a case fails here, at channel creation, with the
                        // unmatched type named in the message.
                        throw new NotImplementedException($"InBound is not implemented: {inBound.Type}");
                    }
            }
        }

        public IOutBoundProcessor CreateOutBoundProcessor(OutBoundSetting outBound)
        {
            // Several outbound cases reuse inbound setting types (DbConnectionSetting,
            // HttpSetting, IbmMqConnectionSetting, IBMMQSetting, MLLPConnectionSetting,
            // DicomSetting), so one JSON shape configures either direction of the same transport.
            switch (outBound.Type)
            {
                case OutBoundMethod.None:
                    {
                        return new NoOperation();
                    }
                case OutBoundMethod.DbWriter:
                    {
                        var dbsetting = GetSetting<DbConnectionSetting>(outBound.Content);
                        return new DbWriter(dbsetting);
                    }
                case OutBoundMethod.FileWriter:
                    {
                        var filewriterSetting = GetSetting<FileWriterSetting>(outBound.Content);
                        return new FileWriter(filewriterSetting);
                    }
                case OutBoundMethod.WorklistWriter:
                    {
                        var wrkSetting = GetSetting<FsWorklistWriterSetting>(outBound.Content);
                        return new FsWorklistWriter(wrkSetting);
                    }

                case OutBoundMethod.IbmMqWriter:
                    {
                        var mqSetting = GetSetting<IbmMqConnectionSetting>(outBound.Content);
                        return new IbmMqPublisher(mqSetting);
                    }
                case OutBoundMethod.HttpSender:
                    {
                        var httpSetting = GetSetting<HttpSetting>(outBound.Content);
                        return new HttpProcessor(httpSetting);
                    }
                case OutBoundMethod.DicomReporter:
                    {
                        var dicomSetting = GetSetting<DicomSetting>(outBound.Content);
                        return new DicomReportPublisher(dicomSetting, _configuration, _container.Resolve<IServerWorkspace>());
                    }
                case OutBoundMethod.MLLPSender:
                    {
                        var mllpSetting = GetSetting<MLLPConnectionSetting>(outBound.Content);
                        // Services are resolved from the container on each call, so every channel
                        // gets whatever instance the container returns at that moment.
                        return new MLLPClientPublisher(mllpSetting , _container.Resolve<IServerWorkspace>(), _container.Resolve<ILogger>());
                    }
                case OutBoundMethod.ESCloud:
                    {
                        var escloudSetting = GetSetting<ESCloudExamPublisherSettings>(outBound.Content);
                        // IConfiguration is resolved again here rather than taken from
                        // _configuration.
                        return new ESCloudExamPublisher(escloudSetting, _container.Resolve<ILogger>() , _container.Resolve<IConfiguration>());
                    }
                case OutBoundMethod.IBMMQ_New:
                    {
                        var mqSetting = GetSetting<IBMMQSetting>(outBound.Content);
                        return new IBMMQ_NewPublisher(mqSetting);
                    }
                default:
                    {
                        throw new NotImplementedException($"OutBound is not implemented: {outBound.Type}");
                    }
            }
        }

        /// <summary>
        /// Null or empty content returns new T(), which is why T needs a parameterless constructor.
        /// Whitespace-only or any other text goes to the JSON deserializer, whose exceptions are
        /// not caught here.
        /// </summary>
        private T GetSetting<T>(string content) where T : new()
        {
            if (String.IsNullOrEmpty(content))
            {
                return new T();
            }
            return Deserialize<T>(content);
        }

        private T Deserialize<T>(string content) where T : new()
        {
            return JsonConvert.DeserializeObject<T>(content, _jsonSerializerSettings);
        }
    }
}
