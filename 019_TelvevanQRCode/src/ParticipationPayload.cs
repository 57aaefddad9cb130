/*
 * MessagePack record whose members are keyed 0 to 5 by position; Gender travels as a nullable int
 * rather than an enum, and BirthDate as a nullable DateTimeOffset.
 */
using Telvevan.Core.Data;
using MsgPack.Serialization;
using System;

namespace Telvevan.QRCode
{
    public class ParticipationPayload
    {
        [MessagePackMember(0)]
        public string Id { get; set; }
        [MessagePackMember(1)]
        public string Name { get; set; }
        [MessagePackMember(2)]
        public string ESPass { get; set; }
        [MessagePackMember(3)]
        public string Pyhsican { get; set; }
        [MessagePackMember(4)]
        public int? Gender { get; set; }
        [MessagePackMember(5)]
        public DateTimeOffset? BirthDate { get; set; }
    }
}
