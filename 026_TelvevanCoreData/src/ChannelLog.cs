/*
 * Holds one row of the "channel_log" table: a tagged text entry tied to a message id and a channel
 * id, with optional start and end times.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Telvevan.Core.Connectivity;

namespace Telvevan.Core.Data
{
    [Table("channel_log")]
    public class ChannelLog
    {
        [Key]
        public int ID { get; set; }

        public int MessageId { get; set; }

        public int ChannelId { get; set; }

        public string Tag { get; set; }

        public string Message { get; set; }

        public DateTime? StartTime { get; set; }

        public DateTime? EndTime { get; set; }

        public override string ToString()
        {
            return base.ToString();
        }
    }
}
