/*
 * Groups one patient and one visit with the message id and sending application they came from.
 */
namespace Telvevan.FibroViewLite.DS.Entities
{
    public class MirthWorkList
    {
        public string emrMessageId { get; set; }

        public string sendingApplication { get; set; }

        public MirthPatient patient { get; set; }

        public MirthVisit visit { get; set; }
    }

}
