/*
 * Maps one key-value pair attached to a message. emr_message_id and segment together form the
 * primary key, so a row is identified by message and segment at once.
 */
using LinqToDB.Mapping;

namespace Telvevan.FibroViewLite.DS.Dtos
{
    [Table(Name = "gateway_velmetec_emr_message_additional_fields")]
    public class EmrMessageAdditionalField
    {
        [Column(Name = "emr_message_id", IsPrimaryKey = true)]
        public string EmrMessageId { get; set; }

        [Column(Name = "segment", IsPrimaryKey = true)]
        public string Segment { get; set; }

        [Column(Name = "value")]
        public string Value { get; set; }
    }
}
