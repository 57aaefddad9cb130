/*
 * Gives channel processing code one object for its own queue, logging and routing to other
 * channels, with services resolved from the container at construction. Logging calls write to one
 * current clog held in _log, which is created on first use or replaced by NewChannelLog and
 * EnqueueMessage. The CommitLog overloads commit a clog by id. The routing methods find running
 * channels through the manager and enqueue fresh message copies, waiting on each enqueue
 * synchronously.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.Core.Connectivity
{
    public class ChannelContext
    {
        private IChannelManager _channelManager;
        private readonly ILogger _debugLogger;
        private readonly IClogger _clogger;
        private IClog _log;
        private IClog ChannelLog {
            get {
                // Lazily creates an untagged clog on the first logging call; later calls reuse it
                // until NewChannelLog replaces it.
                _log = _log??_clogger.NewClog(ChannelId, null, EnableDetailLog);
                return _log;
            }
        }

        /// <summary>
        /// Only a null container throws. A null channel gives ChannelId -1 and a null ChannelName,
        /// but the queue methods use Channel directly. A clogger argument overrides the one in the
        /// container.
        /// </summary>
        public ChannelContext(IServiceContainer container, IChannel channel, IClogger clogger=null)
        {
            this.Container = container?? throw new ArgumentNullException("container");
            this.Channel = channel;
            this.Configuration = Container.Resolve<IConfiguration>();
            _clogger = clogger ?? Container.Resolve<IClogger>();
            _debugLogger = Container.Resolve<ILogger>();
            _channelManager = Container.Resolve<IChannelManager>();
        }

      
        public bool ExecuteMessageImmediately { get; set; }

        public IConfiguration Configuration { get; }

        public IServiceContainer Container { get;}

        public object OutboundSetting { get; set; }

        public IChannel Channel { get; }

        public int ChannelId { get { return Channel?.ID?? -1; } }

        public string ChannelName { get { return Channel?.Name; } }

        public bool EnableDetailLog { get; set; }

        public bool IsDebug { get; set; }
        /// <summary>
        /// Starts a new clog tagged with the channel name and carrying the id the queue returned,
        /// so later logging calls attach to that message.
        /// </summary>
        public async Task<int> EnqueueMessage(JobMessage message)
        {
            var messageId = await Channel.Queue.Enqueue(message);
            NewChannelLog(messageId, ChannelName);
            return messageId;
        }

        public IClog NewChannelLog(int? messageId=null, string tag=null)
        {
            _log = _clogger.NewClog(ChannelId, tag, EnableDetailLog);
            // A null id is stored as 0.
            _log.MessageId = messageId ?? 0;
            return _log;
        }

        public async Task CommitLog(int id)
        {
            await _clogger.Commit(id);
        }

        public void Error(object obj, Exception ex)
        {
            ChannelLog.Error(obj, ex);
        }

        public async Task CommitLog(string id)
        {
            await _clogger.Commit(id);
        }

        public void Log(ITaskResult taskResult)
        {
            ChannelLog.Log(taskResult);
        }

        public void Info(object msg)
        {
            ChannelLog.Info(msg);
        }

        public async Task CommitLog()
        {
            // Reads _log directly, so a clog must already exist from NewChannelLog, EnqueueMessage
            // or an earlier logging call.
            await _clogger.Commit(_log.ClogId);
        }

        public void Warning(string msg)
        {
            ChannelLog.Warn( msg);
        }

        public void Error(string msg)
        {
            ChannelLog.Error(msg,null);
        }

        public void Debug(string msg)
        {
            // Goes to the container's ILogger, not the channel clog, so it is not part of any
            // commit.
            _debugLogger.Debug(msg);
        }
        /// <summary>
        /// Writes the message and exception to the channel clog as an error, as Error does; nothing
        /// else happens here.
        /// </summary>
        public void Abort(string msg, Exception ex=null)
        {
            ChannelLog.Error(msg, ex);
        }

        /// <summary>
        /// Returns true even when no running channel has that id or msg is null, and then enqueues
        /// nothing. Returns false only when an exception is caught and logged. The target gets a
        /// new arriving message with the same raw text, data and content type.
        /// </summary>
        public bool RouteTo(int channelId, JobMessage msg)
        {
            try
            {
                var channel = _channelManager.GetRunningChannel(channelId);
                if(channel != null && msg != null)
                {
                    var message = JobMessage.NewArrive(msg.RawMessage, msg.Data, null,null, msg.RawContentType);
                    channel.Queue.Enqueue(message).GetAwaiter().GetResult();
                }
                return true;
            }
            catch (Exception ex)
            {
                ChannelLog.Error(ex, null);
                return false;
            }
        }

        public bool RouteToMessage(int channelId, string rawMessage, MessageData data, ContentTypes contentTypeString)
        {
            try
            {
                var channel = _channelManager.GetRunningChannel(channelId);
                if (channel != null)
                {
                    // Only Json and Xml carry over; any other type is sent as Unknown.
                    var type = ContentTypes.Unknown;
                    if(contentTypeString == ContentTypes.Json)
                    { type = ContentTypes.Json; }
                    else if(contentTypeString == ContentTypes.Xml)
                    { type = ContentTypes.Xml; }
                  
                    var message = JobMessage.NewArrive(rawMessage, data,null,null, type);
                    channel.Queue.Enqueue(message).GetAwaiter().GetResult();
                }
                return true;
            }
            catch (Exception ex)
            {
                ChannelLog.Error(ex, null);
                return false;
            }
        }

        public bool RouteToMessageByChannelName(string channelName, string rawMessage, MessageData data, ContentTypes contentTypeString)
        {
            try
            {
                var tasks = _channelManager.GetRunningChannelByName(channelName);
                if (tasks != null)
                {
                    // Each running channel with this name gets its own message. If one enqueue
                    // throws, the earlier ones stay queued and false is returned.
                    foreach (var task in tasks)
                    {
                        var type = ContentTypes.Unknown;
                        if (contentTypeString == ContentTypes.Json)
                        { type = ContentTypes.Json; }
                        else if (contentTypeString == ContentTypes.Xml)
                        { type = ContentTypes.Xml; }

                        var message = JobMessage.NewArrive(rawMessage, data, null,null, type);
                        task.Queue.Enqueue(message).GetAwaiter().GetResult();
                    }                   
                }
                return true;
            }
            catch (Exception ex)
            {
                ChannelLog.Error(ex, null);
                return false;
            }
        }

        public int GetQueueCount()
        {
            return Channel.Queue.Count;
        }

        public System.IO.DirectoryInfo GetChannelBackupFolder()
        {
            var workspace = Container.Resolve<IServerWorkspace>();
            // Creates the folder if it is missing and returns it; for example, channel 12 gets a
            // subfolder named 12 under the backup root.
            return workspace.BackupRoot.CreateSubdirectory(Channel.ID.ToString());
        }
    }
}
