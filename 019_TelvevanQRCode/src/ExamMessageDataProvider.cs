using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Messaging;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Telvevan.QRCode
{
    /// <summary>
    /// Builds each message version from the exam that the request parameters describe. When the
    /// parameters are null, the task completes with a null message.
    /// </summary>
    public class ExamMessageDataProvider : IDataProvider<Message>, IDataProvider<MessageEx>, IDataProvider<MessageExEx>
    {
        public Task<Message> GetData(ParameterCollection parameters) => Task.FromResult(GetExam(parameters)?.ToMessage());

        System.Threading.Tasks.Task<MessageEx> IDataProvider<MessageEx>.GetData(ParameterCollection parameters) => Task.FromResult(GetExam(parameters)?.ToMessageEx());

        System.Threading.Tasks.Task<MessageExEx> IDataProvider<MessageExEx>.GetData(ParameterCollection parameters) => Task.FromResult(GetExam(parameters)?.ToMessageExEx());

        /// <summary>
        /// The exam the parameters describe: each parameter sets the Exam field of its name
        /// ("id" is the ExamUID, as QRCodeApiController sends it); other keys such as "url" are ignored.
        /// </summary>
        internal static Exam GetExam(ParameterCollection parameters)
        {
            if (parameters == null) { return null; }
            var fields = JObject.FromObject(parameters);
            // An explicit "ExamUID" parameter takes precedence over "id".
            if (fields["ExamUID"] == null && parameters.TryGetValue("id", out var id))
            {
                fields["ExamUID"] = id;
            }
            // JSON field values that don't match an Exam field's type make ToObject throw.
            return fields.ToObject<Exam>();
        }
    }
}
