/*
 * Wraps the exam looked up from the given parameters, converted to a MessageEx, in an
 * already-completed task.
 */
using System.Threading.Tasks;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Messaging;
using Telvevan.FSConnect.Localization;

namespace Telvevan.QRCode
{
    public class ExamExMessageDataProvider : IDataProvider<MessageEx>
    {
        public Task<MessageEx> GetData(ParameterCollection parameters)
        {
            // A null exam yields a task whose result is null, without calling the conversion.
            return Task.FromResult(ExamMessageDataProvider.GetExam(parameters)?.ToMessageEx());
        }
    }
}
