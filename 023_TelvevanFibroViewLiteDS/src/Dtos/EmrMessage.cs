/*
 * Maps a gateway_velmetec_emr_message row for LinqToDB, keyed by uid. It holds the full message
 * text in raw_message plus its event, type, sending application and emr_message_id. The fields
 * parallel MirthMessage, and key-value extras have their own mapping in EmrMessageAdditionalField.
 */
using LinqToDB.Mapping;
using System;

namespace Telvevan.FibroViewLite.DS.Dtos
{
    [Table(Name = "gateway_velmetec_emr_message")]
    public class EmrMessage
    {
        [Column(Name = "uid", IsPrimaryKey = true)]
        public string Uid { get; set; }

        [Column(Name = "active")]
        public bool? Active { get; set; }

        [Column(Name = "origin")]
        public string Origin { get; set; }

        [Column(Name = "update_date")]
        public DateTime? Updatedate { get; set; }

        [Column(Name = "emr_message_id")]
        public string EmrMessageId { get; set; }

        [Column(Name = "event")]
        public string Event { get; set; }

        [Column(Name = "type")]
        public string Type { get; set; }


        [Column(Name = "raw_message")]
        public string RawMessage { get; set; }

        [Column(Name = "sending_application")]
        public string SendingApplication { get; set; }
    }
}
