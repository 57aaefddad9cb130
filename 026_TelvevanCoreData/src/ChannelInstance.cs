/*
 * Describes one message channel stored in the "channel" table. It holds the channel's name,
 * status, scripts, response templates and processing options, plus the ids of its inbound and
 * outbound setting rows. The InBound, OutBound and Statistic objects exist in memory only, because
 * NotMapped and Dapper.Contrib's Computed keep them out of column mapping and writes.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ComputedAttribute = Dapper.Contrib.Extensions.ComputedAttribute;
using Telvevan.Core.Connectivity;
using Newtonsoft.Json;

namespace Telvevan.Core.Data
{
    [Table("channel")]
    public class ChannelInstance
    {
        [Key]
        public int ID { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// InBoundId and OutBoundId are the stored links to the inbound and outbound tables.
        /// Assigning only the InBound or OutBound object below does not change what the row links
        /// to.
        /// </summary>
        public int InBoundId { get; set; }
        public int OutBoundId { get; set; }
        [NotMapped]
        [Computed]
        public InBoundSetting InBound { get; set; }
        [NotMapped]
        [Computed]
        public OutBoundSetting OutBound { get; set; }
        public string Description { get; set; }
        public ChannelStatus Status { get; set; }
        public DateTime? Timestamp { get; set; }
        public string PreInBoundScript { get; set; }
        public string Script { get; set; }
        public string PostOutBoundScript { get; set; }
        public string ResponseTemplate { get; set; }
        public string ErrorResponseTemplate { get; set; }
        public bool SupportPatientSearch { get; set; }
        public bool EnableDetailLog { get; set; }
        public string ResponseTemplateID { get; set; }
        public string ErrorResponseTemplateID { get; set; }

        public MessageProcessType MessageProcessType { get; set; }

        /// <summary>
        /// JsonIgnore also leaves the statistic out of JSON output, on top of being excluded from
        /// database columns and writes.
        /// </summary>
        [NotMapped]
        [Computed]
        [JsonIgnore]
        public ChannelStatistic Statistic { get; set; }

        public string Error { get; set; }

        /// <summary>
        /// Starts at 60 when a new instance is constructed, and a value assigned afterwards, such
        /// as one read from a row, replaces it.
        /// </summary>
        public int MessageProcessTimeoutInSeconds { get; set; } = 60;
    }
}
