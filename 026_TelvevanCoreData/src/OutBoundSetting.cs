/*
 * Stores one row of the "outbound" table: its method type from Connectivity.OutBoundMethod, a
 * content string, a timestamp and an optional execution delay.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Telvevan.Core.Connectivity;

namespace Telvevan.Core.Data
{
    [Table("outbound")]
    public class OutBoundSetting
    {
        [Key]
        public int ID { get; set; }
        public Connectivity.OutBoundMethod Type { get; set; }
        public string Content { get; set; }
        public DateTime? Timestamp { get; set; }
        public int? ExecutionDelay { get; set; }
    }
}
