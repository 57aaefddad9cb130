/*
 * Declares a channel: a named, numbered unit with a status that joins an inbound listener, an
 * outbound processor and a job queue. It also declares the message steps run on them: executing,
 * queueing, duplicate checks, persisting, filtering and retention checks.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Telvevan.Core.Connectivity
{
    public interface IChannel: IMessageProcessor
    {
        int ID { get; set; }

        string Name { get; set; }

        ChannelStatus Status { get; set; }

        IInBoundListener InBound{ get; set; }

        IOutBoundProcessor OutBound{ get; set; }

        IJobQueue Queue { get; }

        int? InBoundExecutionDelay { get; set; }

        int? OutBoundExecutionDelay { get; set; }

        MessageProcessType MessageProcessType { get; set; }

        string Script { get; }

        /// <summary>
        /// Execute takes both the raw text and MessageData, with an Unknown content type, no
        /// clogger and debug off by default.
        /// </summary>
        Task<MessageResponse> Execute(string rawMsg, MessageData data, ContentTypes contentType = ContentTypes.Unknown, IClogger clogger = null, bool isDebug = false);

        /// <summary>
        /// Push the job in the inbound message queue
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        Task Process(JobMessage msg);

        Task<bool> Start();

        Task Stop(int channelId);

        Task<bool> IsDuplicated(JobMessage msg);

        Task<int> PersistMessage(JobMessage message, int channelId);

        Task<bool> Filter(JobMessage msg, IClogger clogger = null);

        bool SupportPatientSearch { get; set; }

        Task CheckMessageRetention();

        Task<MessageResponse> EnqueueMessage(JobMessage message);
    }
}
