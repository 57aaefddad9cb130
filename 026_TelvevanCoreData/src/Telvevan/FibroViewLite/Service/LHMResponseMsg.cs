/*
 * Plain data holder for a service response. It carries the request id, start and finish
 * timestamps, a result code, a message and a payload, all kept as unparsed strings.
 */
namespace Telvevan.FibroViewLite.Service
{
    public class LHMResponseMsg
    {
        public string Request_id
        {
            get; set;
        }

        public string Timestamp
        {
            get; set;
        }

        public string Finished_timestamp
        {
            get; set;
        }

        public string Code
        {
            get; set;
        }

        public string Message
        {
            get; set;
        }

        public string Payload
        {
            get; set;
        }
    }
}
