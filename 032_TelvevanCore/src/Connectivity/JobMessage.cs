using System;

namespace Telvevan.Core.Connectivity
{
    /// <summary>
    /// One message on its way through a channel: the raw text as it arrived, the data parsed from
    /// it, and the state that is stored in channel_message.
    /// </summary>
    public class JobMessage
    {
        public int ID { get; set; }

        public string ExternalId { get; set; }

        public string Tag { get; set; }

        public string RawMessage { get; set; }

        public ContentTypes RawContentType { get; set; }

        public MessageData Data { get; set; }

        public JobStatus Status { get; set; }

        public bool? IsSuccess { get; set; }

        /// <summary>
        /// Set (by a script or a filter) when the message needs no further processing.
        /// </summary>
        public bool? IsHandled { get; set; }

        public bool IsDuplicated => Status == JobStatus.Duplicated;

        /// <summary>
        /// Set when RawMessage holds several polled rows.
        /// </summary>
        public bool IsMultipleRow { get; set; }

        public Exception Error { get; set; }

        public DateTime? ArrivedAt { get; set; }

        public DateTime? UpdatedAt { get; set; }

        public int Attempts { get; set; }

        public bool? IsResend { get; set; }

        /// <summary>
        /// Milliseconds the last processing took.
        /// </summary>
        public int ProcessTime { get; set; }

        /// <summary>
        /// A message that has just arrived at a listener.
        /// </summary>
        public static JobMessage NewArrive(string raw, MessageData data = null, string tag = null, string externalId = null, ContentTypes contentType = ContentTypes.Json)
        {
            var now = DateTime.UtcNow;
            return new JobMessage
            {
                RawMessage = raw,
                Data = data,
                Tag = tag,
                ExternalId = externalId,
                RawContentType = contentType,
                Status = JobStatus.Arrived,
                ArrivedAt = now,
                UpdatedAt = now
            };
        }

        /// <summary>
        /// Sets the key in Data, adding it when it is not there yet.
        /// </summary>
        public void IsExitKeyAdd(string key, object value)
        {
            if (Data == null)
            {
                Data = new MessageData();
            }

            Data.Value[key] = value;
        }

        public override string ToString()
        {
            return string.Format("Id={0}, ExternalId={1}, Tag={2}, Status={3}, IsSuccess={4}, ArrivedAt={5}", ID, ExternalId, Tag, Status, IsSuccess, ArrivedAt);
        }
    }
}
