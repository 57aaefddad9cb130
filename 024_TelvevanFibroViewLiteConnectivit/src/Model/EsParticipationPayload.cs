/*
 * Carries one participation entry with the person's details and a status. BirthDate is not
 * nullable and reads DateTime.MinValue when unset, while CheckinAt stays null until set.
 */
using Telvevan.Core.Data;

namespace Telvevan.FibroViewLite.Connectivity.Model
{
    public class EsParticipationPayload
    {
        public string Id { get; set; }
        public string UserId { get; set; }
        public string Name { get; set; }
        public string PhoneNumber { get; set; }
        public string ESPass { get; set; }
        public string WeChatOpenId { get; set; }
        public Gender? Gender { get; set; }
        public System.DateTime BirthDate { get; set; }
        public System.DateTime? CheckinAt { get; set; }
        public ParticipationStatus Status { get; set; }
    }
}
