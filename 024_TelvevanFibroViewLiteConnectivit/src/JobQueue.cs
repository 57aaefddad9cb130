/*
 * Buffers a channel's job messages in an in-memory blocking collection and runs a background loop
 * that hands them to the channel one at a time. Enqueue runs the channel's filter, applies the
 * configured duplicate handling, persists the message through the channel, and only then adds it
 * to the queue. Start resolves the logger, options and services that Enqueue and the loop use,
 * then starts the loop. When the loop has been idle long enough and the queue is empty, it reloads
 * unprocessed messages for the channel from the connectivity service. Stop and Dispose end the
 * loop by cancelling the shared token source.
 */
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Client;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.Connectivity
{
    public class JobQueue : IJobQueue, IDisposable
    {
        /// <summary>
        /// Unbounded buffer fed by Enqueue and by the reload of unprocessed messages, and drained
        /// by the single LoopProcess consumer.
        /// </summary>
        private readonly BlockingCollection<JobMessage> _queue 
            = new BlockingCollection<JobMessage>();
        /// <summary>
        /// Replaced by Start after a Stop has cancelled it, so each run of the loop gets its own
        /// token.
        /// </summary>
        private CancellationTokenSource _cancelToken 
            = new CancellationTokenSource();
        private IConfiguration _config;
        private IConnectivityService _connectivityService;
        private ILogger _log;
        private int? _channelId;
        private MessageHandlingOptions _messageHandlingOptions;
        private IServerWorkspace _workspace;

        public IChannel Channel { get; set; }
        public int Count { get { return _queue.Count; } }

        /// <summary>
        /// Returns the id from Channel.PersistMessage, or -1 when the filter marks the message
        /// handled, when a duplicate is dropped or saved to disk, or when any step throws.
        /// </summary>
        public async Task<int> Enqueue(JobMessage message)
        {
            try
            {
                // 调用通道模块的过滤器处理。
                // 如果校验失败，说明该消息本来不该出现。
                // 不要做任何处理，也不要在调用本方法。
                await Channel.Filter(message, null);
                // Messages the channel's filter has marked as handled are neither persisted nor
                // queued.
                if (message.IsHandled == true)
                {
                    // 消息处理错误(不可能 error❗)
                    return -1;
                }

                message.UpdatedAt = DateTime.UtcNow;
                message.ArrivedAt = DateTime.UtcNow;


                if (message.Status == JobStatus.Duplicate)
                {
                    // IgnoreDuplicateMessage is checked first, so when both flags are set the
                    // duplicate is dropped without being saved; with neither flag it falls through
                    // and is stored as a new message.
                    if (_messageHandlingOptions.HasFlag(MessageHandlingOptions.IgnoreDuplicateMessage))
                    {
                        _log.Info($"JobQueue [channel#{_channelId}]: a duplicate message is ignored. message: {message}");
                        return -1;
                    }
                    else if (_messageHandlingOptions.HasFlag(MessageHandlingOptions.SaveDuplicateMessageToDisk))
                    {
                        // The raw message is written under messages/<channel id>/duplicate with a
                        // name built from ExternalId and a yyyyMMdd_HHmmss UTC stamp; the save is
                        // not awaited before returning.
                        _workspace.SaveToFile(System.IO.Path.Combine("messages", _channelId.ToString(), "duplicate"), $"{message.ExternalId}.{DateTime.UtcNow.ToString("yyyyMMdd_HHmmss")}", message.RawMessage).Forget(_log);

                        _log.Info($"JobQueue [channel#{_channelId}]: a duplicate message is saved. message: {message}");
                        return -1;
                    }
                }

                // Setting the status to New here means a duplicate that reaches this point is
                // persisted and processed like any other message.
                message.Status = JobStatus.New;

                // 保存消息到 Db。
                // NOTE: 因为过滤器和持久化消息发生错误的原因基本是相同的，
                // 所以我们先过滤消息而后再保存。
                var id = await Channel.PersistMessage(message, Channel.ID);
                // Only a successfully persisted message reaches the queue; if TryAdd fails, the
                // stored id is still returned.
                if (_queue.TryAdd(message))
                {
                    _log.Info($"JobQueue [channel#{_channelId}]: a new message enqueues. message: {message}");
                }
                else
                {
                    _log.Warning($"JobQueue [channel#{_channelId}]: failed to enqueue a new message. message: {message}");
                }

                return id;
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                // The exception text is passed to the message through IsExitKeyAdd under the key
                // "Error" before -1 is returned.
                message.IsExitKeyAdd("Error", $"{ex}");
                return -1;
            }
        }

        /// <summary>
        /// Must run before Enqueue and before the loop, because both use the services and options
        /// resolved here; the channel must already be assigned.
        /// </summary>
        public async Task Start(ChannelContext context)
        {
            var container = context.Container;

            _channelId = context.ChannelId;

            if (Channel == null) {
                throw new Exception("channel not set");
            }
            _connectivityService = container.Resolve<IConnectivityService>();
            _config = container.Resolve<IConfiguration>();
            _log = container.Resolve<ILogger>();
            _messageHandlingOptions = _config.GetEnumValue<MessageHandlingOptions>("Connectivity.MessageHandlingOptions");
            _workspace = container.Resolve<IServerWorkspace>();

            // A channel restarted after Stop (settings updated) gets a new token for its new loop.
            if (_cancelToken.IsCancellationRequested)
                _cancelToken = new CancellationTokenSource();
            // The loop runs on the thread pool and is not awaited, so Start returns at once; if
            // the token is already cancelled at this point, the task does not start.
            Task.Run(LoopProcess, _cancelToken.Token);
        }

        private async Task LoopProcess()
        {
            _log.Info($"[JobQueue] LoopProcess start [channel#{_channelId}]");
            // Counts empty 100 ms polls; it is not reset when a message is processed, only when a
            // reload is triggered.
            var takeTimes = 0;
            // This loop's own token: a restart gives the next loop a new one.
            var token = _cancelToken.Token;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    JobMessage message = null;
                    // TryTake waits up to 100 ms and throws OperationCanceledException once the
                    // token is cancelled, which ends the loop below.
                    if (_queue.TryTake(out message, 100, token) && message != null)
                    {
                        // Messages are processed one at a time; the next take waits until Process
                        // completes.
                        await Channel.Process(message);
                        continue;
                    }
                    // Trace: the first 100 empty polls raise takeTimes from 0 to 100, about 10
                    // seconds of waiting, and the 101st empty poll triggers a reload and resets
                    // the count.
                    if (takeTimes >= 100)
                    {
                        takeTimes = 0;
                        await LoadThenEnqueueUnprocessedMessages();
                        continue;
                    }
                    else
                    {
                        takeTimes++;
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Other failures, including those from Channel.Process, are logged and the
                    // loop keeps running.
                    _log.Error($"[JobQueue] channel#{_channelId}:loop process error. ex: {ex?.Message}", ex);
                }
                
            }
        }

        public async Task Stop()
        {
            // Cancelling only signals the loop, which exits at its next token check or take;
            // messages still in _queue stay there.
            _cancelToken?.Cancel();
        }

        /// <summary>
        /// 添加自己采集数据没有处理完成的消息
        /// </summary>
        /// <returns></returns>
        private async Task LoadThenEnqueueUnprocessedMessages() {
            // Reloading only when the in-memory queue is empty avoids queuing messages a second
            // time while they still wait; the flag stops loads from overlapping.
            if (_queue.Count > 0 || _isLoadingUnprocessedMessages)
            {
                return;
            }
            if (_channelId <=0)
            {
                //-1没有绑定的
                return;
            }
            try
            {
                _isLoadingUnprocessedMessages = true;
                // The finally block clears the loading flag on every exit path, including the
                // early returns below.
                var messages = await _connectivityService.GetUnprocessedChannelMessages(_channelId.Value);

                if (messages == null)
                {
                    return;
                }
                var count = messages.Count();

                if (count <= 0)
                {
                    return;
                }
                _log.Info($"[JobQueue] channel#{_channelId}: messages count ={count}");

                foreach (var item in messages ?? Enumerable.Empty<ChannelMessage>())
                {
                    var msg = ToJobMessage(item);
                    // Each add waits at most 10 ms and observes the current token; a cancellation
                    // here throws and is logged by the catch below.
                    if (_queue.TryAdd(msg,10, _cancelToken.Token))
                    {
                        _log.Info($"[JobQueue] channel#{_channelId} message#{item.ID}: re-queued.");
                    }
                    else
                    {
                        _log.Warning($"[JobQueue] channel#{_channelId} message#{item.ID}: failed to re-queue.");
                    }
                }

                _log.Info($"[JobQueue] channel#{_channelId}: unprocessed message(s) enqueued.");
            }
            catch (Exception ex)
            {
                _log.Error("error load or enqueue unprocessed messages.", ex);
            }
            finally {
                _isLoadingUnprocessedMessages = false;
                _lastLoadedUnProcessedMessages = DateTime.Now;
            }
        }

        private static JobMessage ToJobMessage(ChannelMessage channelMessage)
        {
            // Rebuilds a JobMessage from the stored record with new, empty MessageData; the
            // record's ContentType maps to RawContentType.
            return new JobMessage
            {
                ID = channelMessage.ID,
                ArrivedAt = channelMessage.ArrivedAt,
                Attempts = channelMessage.Attempts,
                ExternalId = channelMessage.ExternalId,
                RawMessage = channelMessage.RawMessage,
                Status = channelMessage.Status,
                Tag = channelMessage.Tag,
                UpdatedAt = channelMessage.UpdatedAt,
                IsResend=channelMessage.IsResend,
                Data = new MessageData(),
                RawContentType = channelMessage.ContentType,

            };
        }

        bool _isLoadingUnprocessedMessages = false;
        bool m_isDisposed = false;
        DateTime _lastLoadedUnProcessedMessages = DateTime.Now;

        /// <summary>
        /// m_isDisposed turns repeated calls into no-ops; the token source and queue are released
        /// only when disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_isDisposed)
            {
                if (disposing)
                {
                    // Cancelling first signals the loop before its token source and the queue are
                    // disposed.
                    _cancelToken.Cancel();
                    _cancelToken.Dispose();
                    _queue.Dispose();
                }

                m_isDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
