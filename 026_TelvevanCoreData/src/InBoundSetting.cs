/*
 * Stores one row of the "inbound" table: its method type, a content string, a timestamp and an
 * optional execution delay.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Telvevan.Core.Connectivity;

namespace Telvevan.Core.Data
{
    [Table("inbound")]
    public class InBoundSetting
    {
        [Key]
        public int ID { get; set; }
        public InBoundMethod Type { get; set; }
        public string Content { get; set; }
        public DateTime? Timestamp { get; set; }
        public int? ExecutionDelay { get; set; }
    }
}
