/*
 * Connection settings for the exam publisher; an empty post URL skips that post.
 */
namespace Telvevan.FibroViewLite.Connectivity.Processors
{
    public class ESCloudExamPublisherSettings
    {
        public string ESCloudAuthority { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string ExamPostUrl { get; set; }
        public string EventPostUrl { get; set; }
        /// <summary>
        /// Space-separated scopes sent with the token request.
        /// </summary>
        public string Scope { get; set; } = "exam_api.post event_api";
    }
}
