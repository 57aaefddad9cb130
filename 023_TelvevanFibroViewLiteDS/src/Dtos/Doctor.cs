/*
 * Maps a gateway_velmetec_doctor row for LinqToDB, keyed by uid. It holds a doctor name plus the
 * uid, active, origin, update_date and emr_message_id columns that EmrMessage and VelmetecResult
 * also carry.
 */
using LinqToDB.Mapping;
using System;

namespace Telvevan.FibroViewLite.DS.Dtos
{
    [Table(Name = "gateway_velmetec_doctor")]
    public class Doctor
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

        [Column(Name = "name")]
        public string Name { get; set; }
    }
}
