/*
 * Runs the messages of one channel through a fixed pipeline and builds the reply sent back to the
 * caller. Execute and FilterInternal first turn the raw body into MessageData, run the pre-inbound
 * script and drop handled or duplicate messages. ProcessInternal then stores the message and runs
 * the inbound processor, the post-inbound script, the outbound processor and the post-outbound
 * script, all under a per-message timeout. Its finally block settles the final status and stores
 * the message again. The external-id cache, the single reused Jint engine and the semaphore around
 * persistence are shared by every message on the instance. Start loads the cache and starts the
 * queue before the inbound listener, and Stop shuts them down and clears the cache.
 */
using Telvevan.Core;
using Telvevan.Core.ApiService;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;
using Jint;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Telvevan.Core.Connectivity
{
    public class Channel : IChannel, IMessageProcessor
    {
        private readonly ILogger _logger;
        private readonly IServiceContainer _container;
        /// <summary>
        /// Static, so every Channel instance shares it, and each constructor call overwrites it.
        /// RunScript hands it to each ScriptUtility.
        /// </summary>
        private static IMessageHubProxy _hubProxy;
        private readonly IConnectivityService _connectivityService;
        private readonly IMessageTemplateService _messageTemplateService;

        public IInBoundListener InBound { get; set; }
        public IOutBoundProcessor OutBound { get; set; }
        /// <summary>
        /// Both delays are in seconds and only take effect when MessageProcessType is Queue;
        /// ProcessInternal multiplies them by 1000 for Task.Delay.
        /// </summary>
        public int? InBoundExecutionDelay { get; set; }
        public int? OutBoundExecutionDelay { get; set; }
        public int ID { get; set; }
        public string Name { get; set; }
        public ChannelStatus Status { get; set; }
        public string Script { get; set; }
        public string PreInBoundScript { get; set; }
        public string PostOutBoundScript { get; set; }
        public string ResponseTemplate { get; set; }
        public string ErrorResponseTemplate { get; set; }
        public string ResponseTemplateID { get; set; }
        public string ErrorResponseTemplateID { get; set; }
        public MessageProcessType MessageProcessType { get; set; }
        public IJobQueue Queue { get; }
        public bool SupportPatientSearch { get; set; }
        public bool EnableDetailLog { get; set; }
        /// <summary>
        /// Converted to milliseconds for the CancellationTokenSource in ProcessInternal, e.g. 30
        /// gives 30000 ms.
        /// </summary>
        public int MessageProcessTimeoutInSeconds { get; set; }
        public bool IsActive { get; private set; }
        /// <summary>
        /// Cache of external ids already seen by this channel. LoadCache replaces it,
        /// PersistMessage and IsDuplicated add to it, and Stop clears it. Contains on a List is a
        /// linear scan.
        /// </summary>
        private List<string> _externalIdList = new List<string>();
        /// <summary>
        /// One engine per channel, reused by every script run; RunScript resets its counters and
        /// rebinds the globals before each execution.
        /// </summary>
        private Jint.Engine _engine = new Jint.Engine();
        /// <summary>
        /// Initial count 1 makes it a mutex, so only one UpsertChannelMessage call per channel
        /// instance runs at a time.
        /// </summary>
        private SemaphoreSlim _semaphore = new SemaphoreSlim(1);

        public Channel(IServiceContainer container, IJobQueue queue, IInBoundListener inbound, IOutBoundProcessor outbound, IMessageHubProxy proxy)
        {
            // Only the container and queue are required; the inbound and outbound processors may
            // be null here but are dereferenced later in Start, ProcessInternal and Stop.
            _container = container ?? throw new ArgumentNullException(nameof(container));
            Queue = queue ?? throw new ArgumentNullException(nameof(queue));

            InBound = inbound;
            OutBound = outbound;
            _hubProxy = proxy;
            _connectivityService = _container.Resolve<IConnectivityService>();
            _messageTemplateService = _container.Resolve<IMessageTemplateService>();
            _logger = _container.Resolve<ILogger>();
        }

        /// <summary>
        /// Returns false instead of throwing. On failure the channel's stored status is set to
        /// Stop, along with the exception message.
        /// </summary>
        public async Task<bool> Start()
        {
            try
            {
                _logger.Info($"[{ID}-{Name}] Channel starting...");
                Stopwatch sw = new Stopwatch();
                sw.Start();
                ChannelContext cxt = new ChannelContext(_container, this)
                {
                    ExecuteMessageImmediately = MessageProcessType == MessageProcessType.Immediate,
                    EnableDetailLog = this.EnableDetailLog
                };

                // The cache is loaded before the queue and listener start, so duplicate checks on
                // the first messages already see the stored ids. LoadCache swallows its own
                // errors, so a failed load leaves the previous list and does not stop the start.
                await Task.Run(LoadCache);
                // The queue is started before the inbound listener, so in Queue mode it is already
                // running when the listener receives anything. In Immediate mode it is never
                // started here.
                if (this.MessageProcessType == MessageProcessType.Queue)
                {
                    await this.Queue.Start(cxt);
                }
                InBound.Start(cxt);
                sw.Start();
                _logger.Info($"[{ID}-{Name}] Channel started in {sw.ElapsedMilliseconds} ms");
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error($"[{ID}-{Name}]Error occured during starting of the channel.", ex);
                await _connectivityService.UpdateChannelStatus(ID, ChannelStatus.Stop, ex.Message);
                return false;
            }
        }

        private async Task LoadCache()
        {
            try
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();
                // A null result from the service is treated as an empty set, so the cache becomes
                // an empty list rather than null.
                IEnumerable<string> externalIdList = await _connectivityService.GetExternalIds(ID) ?? Enumerable.Empty<string>();
                _externalIdList = externalIdList.ToList();
                sw.Stop();
                _logger.Info($"{_externalIdList.Count} externalIds loaded in to cache Channel#{ID} in {sw.ElapsedMilliseconds}ms");
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        [Obsolete]
        public async Task<MessageResponse> Process(string raw)
        {
            // Builds a new JSON message with empty MessageData, then fills it from the raw body,
            // skipping the pre-inbound filter and duplicate check that Execute performs.
            JobMessage message = JobMessage.NewArrive(raw, new MessageData(), this.Name, null, ContentTypes.Json);
            ConstructMessageData(message);
            return await ProcessInternal(message);
        }

        public async Task Process(JobMessage msg)
        {
            await ProcessInternal(msg);
        }

        /// <summary>
        /// Callers may pass a running Stopwatch so that the reported ProcessTime includes time
        /// spent before this call. A null clogger falls back to whatever ChannelContext does with
        /// it.
        /// </summary>
        private async Task<MessageResponse> ProcessInternal(JobMessage msg, IClogger clogger = null, Stopwatch sw = null)
        {
            MessageResponse response = null;
            sw = sw ?? new Stopwatch();
            if (!sw.IsRunning)
                sw.Start();

            ChannelContext context = new ChannelContext(this._container, this, clogger)
            {
                ExecuteMessageImmediately = this.MessageProcessType == MessageProcessType.Immediate,
                EnableDetailLog = this.EnableDetailLog,
                OutboundSetting = this.OutBound.GetSetting()
            };
            try
            {
                // The token is passed to each Task.Run, which observes it before the work starts,
                // so a timeout surfaces as TaskCanceledException at the next Task.Run step. The
                // Task.Delay calls below do not take the token.
                using (var tokenSource = new CancellationTokenSource(MessageProcessTimeoutInSeconds * 1000))
                {
                    msg.Status = JobStatus.Start;

                    // Record message in database
                    int messageId = await Task.Run(() => this.PersistMessage(msg, this.ID), tokenSource.Token);
                    // Persisting first gives a new message its database id, which the channel logs
                    // below are keyed on. The first store also adds the original ExternalId to the
                    // cache. If persistence fails, PersistMessage returns -1 and that becomes the
                    // ID of a new message.
                    if (msg.ID == 0)
                        msg.ID = messageId;
                    context.NewChannelLog(msg.ID, this.InBound.Name);

                    #region process in bound

                    context.Info("Inbound process starting");

                    // in bound handler
                    if (this.InBoundExecutionDelay.HasValue && this.MessageProcessType == MessageProcessType.Queue)
                    {
                        context.Debug($"Inbound process will be delayed {this.InBoundExecutionDelay.Value} seconds");

                        await Task.Delay(this.InBoundExecutionDelay.Value * 1000);
                        context.Debug($"Inbound process was delayed {this.InBoundExecutionDelay.Value} seconds");
                    }
                    await Task.Run(() => this.InBound.Process(context, msg), tokenSource.Token);
                    context.NewChannelLog(msg.ID, this.OutBound.Name);

                    #endregion process in bound

                    #region process script

                    if (string.IsNullOrEmpty(this.Script) == false)
                    {
                        context.Info("Post inbound script process starting...");

                        var externalId = msg.ExternalId;
                        // Script errors are caught and logged inside RunScript, so a failing
                        // script does not abort the pipeline. The script can still set IsHandled
                        // or change ExternalId, which the next two checks read.
                        Channel.RunScript(msg, context, this._engine, this.Script);
                        context.Info("Post inbound script process completed.");

                        // Normal handler, process end without outbound
                        if (msg.IsHandled == true)
                        {
                            context.Info("Process end with out outbound. message is handled.");
                            var responseData = await this.BuildResponse(msg);
                            object responseMessage = responseData?.Response;
                            // responseData is dereferenced for ContentType, relying on
                            // BuildResponse always returning an object.
                            response = MessageResponse.Create(responseMessage, msg.Data, responseData.ContentType);
                            return response;
                        }

                        // The duplicate check after the script only runs when a Script is
                        // configured and has set or changed ExternalId (the message itself is
                        // already stored under the one it came with). Without a Script, messages
                        // go straight to outbound from here.
                        if (msg.ExternalId != externalId && await Task.Run(() => this.IsDuplicated(msg), tokenSource.Token))
                        {
                            // Setting Duplicated here keeps the finally block from overwriting the
                            // status with Success or Error.
                            msg.Status = JobStatus.Duplicated;
                            var errorResponse = await this.BuildErrorResponse(msg);
                            object duplicatedResponse = errorResponse?.Response;
                            response = MessageResponse.Create(duplicatedResponse, msg.Data, errorResponse.ContentType);
                            return response;
                        }
                    }

                    #endregion process script

                    #region process outbound

                    context.NewChannelLog(msg.ID, this.OutBound.Name);
                    if (this.OutBoundExecutionDelay.HasValue && this.MessageProcessType == MessageProcessType.Queue)
                    {
                        context.Debug($"Outbound process will be delayed {this.OutBoundExecutionDelay.Value} seconds");

                        await Task.Delay(this.OutBoundExecutionDelay.Value * 1000);
                        context.Debug($"Outbound process delayed {this.OutBoundExecutionDelay.Value} seconds");
                    }
                    context.Info("Outbound process starting");
                    await Task.Run(() => this.OutBound.Process(context, msg), tokenSource.Token);
                    context.Info("Outbound process completed");

                    if (string.IsNullOrEmpty(this.PostOutBoundScript) == false)
                    {
                        context.Info("Post outbound script process starting...");
                        Channel.RunScript(msg, context, this._engine, this.PostOutBoundScript);
                        context.Info("Post outbound script process completed.");
                    }

                    // IsSuccess is compared with false, so null (not set by the outbound or
                    // script) takes the normal response path.
                    if (msg.IsSuccess == false)
                    {
                        var errorResponse = await this.BuildErrorResponse(msg);
                        object errorMessage = errorResponse?.Response;
                        response = MessageResponse.Create(errorMessage, msg.Data, errorResponse.ContentType);
                    }
                    else
                    {
                        var generalResponse = await this.BuildResponse(msg);
                        object generalMessage = generalResponse?.Response;
                        response = MessageResponse.Create(generalMessage, msg.Data, generalResponse.ContentType);
                    }

                    #endregion process outbound
                }
            }
            catch (TaskCanceledException)
            {
                // The cancellation is recorded as a TimeoutException on the message. The whole
                // error MessageResponse object, not its Response text, is passed as the payload.
                var ex = new TimeoutException();
                context.Error("Process timeout.", ex);
                msg.IsSuccess = false;
                msg.Error = ex;
                msg.Status = JobStatus.Error;
                var errorResponse = await this.BuildErrorResponse(msg);
                object errorResponseMessage = errorResponse;
                response = MessageResponse.CreateError("Process timeout.", errorResponseMessage, msg.Data, ContentTypes.UnSupport);
            }
            catch (Exception ex)
            {
                var message = ex.ToString();
                context.Error("Error ocurred during message processing.", ex);
                msg.IsSuccess = false;
                msg.Error = ex;
                msg.Status = JobStatus.Error;
                // An Error entry already present, for example one set by a script, is kept and not
                // overwritten by the exception text.
                if (msg.Data != null && !msg.Data.ContainsKey("Error"))
                    msg.Data.Add("Error", message);
                var errorResponse = await this.BuildErrorResponse(msg);
                object errorResponseMessage = errorResponse;
                response = MessageResponse.CreateError(message, errorResponseMessage, msg.Data, ContentTypes.UnSupport);
            }
            finally
            {
                // Null IsSuccess with no Error counts as success. For example, IsSuccess null with
                // Error null gives Success, while IsSuccess true with an Error set gives Error.
                bool succeeded = msg.IsSuccess != false && msg.Error == null;
                // Duplicated is the only status kept as is; all other outcomes are normalised to
                // Success or Error together with a matching IsSuccess.
                if (msg.Status != JobStatus.Duplicated)
                {
                    if (succeeded)
                    {
                        msg.Status = JobStatus.Success;
                        msg.IsSuccess = true;
                    }
                    else
                    {
                        msg.Status = JobStatus.Error;
                        msg.IsSuccess = false;
                    }
                }
                msg.UpdatedAt = DateTime.UtcNow;
                sw.Stop();
                msg.ProcessTime = (int)sw.ElapsedMilliseconds;
                context.Info($"{msg} process end in [{msg.ProcessTime}ms]. status:{msg.Status}");
                // Runs on every path, including timeouts and errors, passing the ID obtained by
                // the first store so the final status, time and error go to the same record. The
                // channel log is committed after this.
                await PersistMessage(msg, this.ID);
                await context.CommitLog(msg.ID);
            }
            return response;
        }

        private void ConstructMessageData(JobMessage message)
        {
            // Does nothing for a null message, an empty or blank body, UnSupport or any other
            // content type. For Xml the body is converted to JSON with SerializeXmlNode before
            // parsing.
            var messageBody = message?.RawMessage;
            if (string.IsNullOrWhiteSpace(messageBody) == false)
            {
                if (message?.RawContentType != ContentTypes.UnSupport)
                {
                    string json = string.Empty;
                    if (message.RawContentType == ContentTypes.Xml)
                    {
                        System.Xml.XmlDocument xml = new System.Xml.XmlDocument();
                        xml.LoadXml(messageBody);
                        json = JsonConvert.SerializeXmlNode(xml);
                    }
                    else if (message.RawContentType == ContentTypes.Json)
                    {
                        json = messageBody;
                    }
                    else if (message.RawContentType == ContentTypes.JsonArray)
                    {
                        // A top-level array cannot be deserialized into a dictionary, so it is
                        // wrapped under an items key. For example, [1,2] becomes {"items":[1,2]}.
                        json = "{\"items\":" + messageBody + "}";
                    }
                    else
                    {
                        return;
                    }
                    // Parse errors propagate. From FilterInternal they become a handled Error
                    // message.
                    var data = JsonConvert.DeserializeObject<IDictionary<string, object>>(json);

                    // Creates MessageData from the parsed values when none exists; otherwise they
                    // are merged into the existing data with the false flag.
                    if (message.Data == null)
                    {
                        message.Data = new MessageData(data);
                    }
                    else
                    {
                        message.Data.Merge(data, false);
                    }
                }
            }
        }

        private static void RunScript(JobMessage msg, ChannelContext context, Jint.Engine engine, string script)
        {
            if (string.IsNullOrEmpty(script))
                return;

            // When a null engine is passed, a fresh engine with a 5-second timeout is used for
            // this run only.
            if (engine == null)
                engine = new Jint.Engine(o => o.TimeoutInterval(TimeSpan.FromSeconds(5)));
            // The engine is reused across messages, so its timeout ticks, call stack and statement
            // count are reset before each run.
            engine.ResetTimeoutTicks();
            engine.ResetCallStack();
            engine.ResetStatementsCount();

            // Scripts see the context as both context and cxt and the message as both message and
            // $. They also get util, plus log and logerror, which write to the channel log.
            engine.SetValue("context", context);
            engine.SetValue("cxt", context);
            engine.SetValue("util", new ScriptUtility(context.Container, _hubProxy));
            engine.SetValue("message", msg);
            engine.SetValue("$", msg);
            engine.SetValue("log", new Action<object>(context.Info));
            engine.SetValue("logerror", new Action<object>(o => context.Error(o, null)));

            try
            {
                engine.Execute(script);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.ToString());
                context.Error("Error run js code.", ex);
            }
        }

        public async Task<bool> IsDuplicated(JobMessage msg)
        {
            // Messages without an ExternalId and resends are never duplicates.
            if (string.IsNullOrEmpty(msg.ExternalId) || msg.IsResend == true)
                return false;

            // The in-memory list is checked first. It holds the ids of the messages this channel
            // stored and the positive database hits, so a reference not seen yet is queried again
            // on each message. The list is cleared on Stop and rebuilt on Start.
            if (this._externalIdList.Contains(msg.ExternalId))
                return true;

            // Only positive answers are cached; a negative answer is asked again each time.
            bool exist = await _connectivityService.IsDuplicatedMessage(ID, msg.ExternalId);
            if (exist)
                this._externalIdList.Add(msg.ExternalId);
            return exist;
        }

        /// <summary>
        /// The inbound listener stops first so no new messages arrive, then the queue is stopped
        /// and the cache cleared. For a polling inbound, the scheduled database polling job for the
        /// given channelId is removed, not the one for ID.
        /// </summary>
        public async Task Stop(int channelId)
        {
            IsActive = false;
            this.InBound.Stop();
            await this.Queue.Stop();
            this._externalIdList.Clear();
            if (this.InBound.Type == InBoundMethod.Polling)
            {
                Telvevan.FibroViewLite.Connectivity.Quartz.DbPollingJobs.DeleteRunningDBQuartzJob(channelId, _logger);
            }
        }

        public async Task<MessageResponse> Execute(string rawMsg, MessageData data, ContentTypes contentType, IClogger clogger = null, bool isDebug = false)
        {
            JobMessage msg = JobMessage.NewArrive(rawMsg, data, Name, null, contentType);
            msg.IsExitKeyAdd("Error", null);
            msg.IsExitKeyAdd("HttpResponse", null);
            ChannelContext context = new ChannelContext(this._container, this, clogger)
            {
                ExecuteMessageImmediately = this.MessageProcessType == MessageProcessType.Immediate,
                EnableDetailLog = this.EnableDetailLog,
                IsDebug = isDebug
            };
            // The returned bool is ignored; the outcome is read from IsHandled, IsSuccess and
            // Status on the message.
            await FilterInternal(context, msg);
            if (msg.IsHandled == true)
            {
                if (msg.IsSuccess == false)
                {
                    string err = "Process end without inbound. message failed to process.";
                    context.Info(err);
                    var errorMessage = await BuildErrorResponse(msg);
                    // errorMessage is dereferenced for ContentType, so BuildErrorResponse must not
                    // return null.
                    return MessageResponse.CreateError(err, errorMessage?.Response, msg.Data, errorMessage.ContentType);
                }
                else
                {
                    context.Info("Process end without inbound. message is handled.");
                    var generalMessage = await BuildResponse(msg);
                    return MessageResponse.Create(generalMessage?.Response, msg.Data, generalMessage.ContentType);
                }
            }
            if (msg.Status == JobStatus.Duplicated)
            {
                context.Info("Duplicated message");
                context.Info(msg.ToString());
                var generalMessage = await BuildResponse(msg);
                // The whole MessageResponse from BuildResponse is passed as the payload, with
                // UnSupport as the content type.
                return MessageResponse.Create(generalMessage, msg.Data, ContentTypes.UnSupport);
            }

            // For a polling inbound, the arriving message only triggers a poll. Each returned
            // child is filtered and processed separately; failed, handled or duplicate children
            // are skipped. The result is the response of the last child processed, or null if none
            // was.
            if (this.InBound is IPollingListener pollingInbound)
            {
                MessageResponse response = null;
                var children = await pollingInbound.ExecutePolling(context, msg, isDebug);
                if (children != null && children.Any())
                {
                    foreach (var item in children)
                    {
                        await FilterInternal(context, item);
                        if (item.IsHandled != true)
                        {
                            if (item.IsSuccess != false && item.IsDuplicated == false)
                            {
                                response = await ProcessInternal(item, clogger);
                            }
                        }
                    }
                }
                return response;
            }

            // Non-polling messages that passed the filter go through the full pipeline without a
            // preset stopwatch.
            return await ProcessInternal(msg, clogger);
        }

        public async Task<int> PersistMessage(ChannelMessage message)
        {
            try
            {
                // WaitAsync is inside the try, so the finally releases even if the upsert throws.
                // If WaitAsync itself threw, the Release would run without a matching wait.
                await _semaphore.WaitAsync();
                var oldMsg = message;
                int dbId = await _connectivityService.UpsertChannelMessage(message);

                // oldMsg and message are the same object, so the returned message.ID is the dbId
                // just assigned.
                oldMsg.ID = dbId;
                return message.ID;
            }
            finally
            {
                _semaphore.Release();
            }
        }

        public async Task<int> PersistMessage(JobMessage message, int channelId)
        {
            try
            {
                ChannelMessage msg = ToChannelMessage(message, channelId);
                int id = await PersistMessage(msg);
                // The cache is updated only after a successful store. Any exception, including
                // conversion or database errors, is swallowed and reported as -1 without changing
                // message.ID.
                message.ID = id;
                if (!string.IsNullOrEmpty(message.ExternalId) && !this._externalIdList.Contains(message.ExternalId))
                    this._externalIdList.Add(message.ExternalId);
                return id;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public async Task<bool> Filter(JobMessage msg, IClogger logger = null)
        {
            ChannelContext context = new ChannelContext(this._container, this, logger)
            {
                ExecuteMessageImmediately = this.MessageProcessType == MessageProcessType.Immediate,
                EnableDetailLog = this.EnableDetailLog
            };

            return await this.FilterInternal(context, msg);
        }

        /// <summary>
        /// Returns true only when the message should continue to processing. False covers handled
        /// by the pre-script, duplicate, or failed with an exception; in the last case the message
        /// is marked handled and failed.
        /// </summary>
        public async Task<bool> FilterInternal(ChannelContext context, JobMessage msg)
        {
            try
            {
                this.ConstructMessageData(msg);
                // The channel log opened here is committed in the finally block whether the filter
                // passes, rejects or throws.
                context.NewChannelLog(msg.ID);

                // pre script handler
                if (string.IsNullOrEmpty(this.PreInBoundScript) == false)
                {
                    context.Info("Pre Inbound script process starting...");

                    Channel.RunScript(msg, context, this._engine, this.PreInBoundScript);
                    context.Info("Pre Inbound script process completed.");
                    context.Info(msg.ToString());
                }
                if (msg.IsHandled == true)
                    return false;

                if (await this.IsDuplicated(msg))
                {
                    context.Info("Duplicated message.");
                    context.Info(msg.ToString());
                    msg.Status = JobStatus.Duplicated;
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                context.Error("Error occured filting message.", ex);
                msg.IsSuccess = false;
                // Uses the indexer, so an existing Error entry is overwritten; this assumes Data
                // is not null.
                msg.Data["Error"] = $"Error occured filting message:{ex}";
                msg.Status = JobStatus.Error;
                msg.IsHandled = true;
                return false;
            }
            finally
            {
                await context.CommitLog();
            }
        }

        private static ChannelMessage ToChannelMessage(JobMessage message, int channelId)
        {
            // Maps the in-memory message to the stored row. Data is serialized to JSON and the
            // error is stored as its ToString text.
            var messageStatus = message.Status;
            return new ChannelMessage()
            {
                ID = message.ID,
                ChannelId = channelId,
                ExternalId = message.ExternalId,
                RawMessage = message.RawMessage,
                Status = messageStatus,
                StructMessage = ToStructMessage(message.Data),
                Error = message.Error?.ToString(),
                ArrivedAt = message.ArrivedAt,
                UpdatedAt = message.UpdatedAt,
                IsSuccess = message.IsSuccess,
                Tag = message.Tag,
                Attempts = message.Attempts,
                ProcessTime = message.ProcessTime,
                ContentType = message.RawContentType
            };
        }

        private static string ToStructMessage(object data)
        {
            try
            {
                // When JSON serialization throws, the object's ToString is stored instead, or null
                // for null data.
                return JsonConvert.SerializeObject(data);
            }
            catch (Exception )
            {
                return data?.ToString();
            }
        }

        public async Task CheckMessageRetention()
        {
            await _connectivityService.CheckMessageRetention(ID);
        }

        public async Task<MessageResponse> EnqueueMessage(JobMessage message)
        {
            try
            {
                message.IsExitKeyAdd("Error", null);
                message.IsExitKeyAdd("HttpResponse", null);
                // A positive value from Enqueue counts as success; zero or negative builds the
                // error response. Neither response carries message data.
                var succeed = await this.Queue.Enqueue(message) > 0;
                if (succeed)
                {
                    var successMessage = await BuildResponse(message);
                    return MessageResponse.Create(successMessage?.Response, null, successMessage.ContentType);
                }
                else
                {
                    var errorMessage = await BuildErrorResponse(message);
                    return MessageResponse.CreateError("queue message failed.", errorMessage?.Response, null, errorMessage.ContentType);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                message.Error = ex;
                var errorMessage = await BuildErrorResponse(message);
                // The whole error MessageResponse is passed as the payload, with the exception
                // text as the error message.
                return MessageResponse.CreateError(ex.ToString(), errorMessage, null, ContentTypes.UnSupport);
            }
        }

        /// <summary>
        /// A template ID takes precedence over inline error template text; the same rule applies to
        /// BuildResponse below.
        /// </summary>
        private async Task<MessageResponse> BuildErrorResponse(JobMessage msg)
        {
            if (string.IsNullOrEmpty(this.ErrorResponseTemplateID) == false)
            {
                return await BuildResponseFromTemplate(msg, this.ErrorResponseTemplateID);
            }
            else
                return BuildResponseFromText(msg, this.ErrorResponseTemplate);
        }

        private async Task<MessageResponse> BuildResponse(JobMessage msg)
        {
            if (string.IsNullOrEmpty(this.ResponseTemplateID) == false)
            {
                return await BuildResponseFromTemplate(msg, this.ResponseTemplateID);
            }
            else
                return BuildResponseFromText(msg, this.ResponseTemplate);
        }

        private MessageResponse BuildResponseFromText(JobMessage msg, string responseTemplate)
        {
            // With no template, an empty response with UnSupport content type is returned.
            if (string.IsNullOrEmpty(responseTemplate))
            {
                return new MessageResponse() { ContentType = ContentTypes.UnSupport };
            }

            // Renders the inline DotLiquid template against the message data, e.g. {{ Error }}
            // renders the Error entry. ContentType is left at its default.
            return new MessageResponse()
            {
                Response = DotLiquid.Template.Parse(responseTemplate).Render(DotLiquid.Hash.FromDictionary(msg.Data))
            };
        }

        private async Task<MessageResponse> BuildResponseFromTemplate(JobMessage msg, string responseTemplateID)
        {
            if (string.IsNullOrEmpty(responseTemplateID))
            {
                return new MessageResponse() { ContentType = ContentTypes.UnSupport };
            }

            // A template ID that matches nothing in the store gives the same empty UnSupport
            // response as a missing ID. A found template supplies both the content type and the
            // engine that MessageTemplateParser uses.
            var responseTemplate = (await this._messageTemplateService.GetById(responseTemplateID));
            if (responseTemplate != null)
            {
                return new MessageResponse()
                {
                    ContentType = responseTemplate.ContentType,
                    Response = MessageTemplateParser.Parse(msg.Data, responseTemplate.TemplateText, responseTemplate.TemplateEngine)
                };
            }
            else
            {
                return new MessageResponse() { ContentType = ContentTypes.UnSupport };
            }
        }
    }
}
