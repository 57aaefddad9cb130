using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.Core.Messaging;
using System.Threading.Tasks;

namespace Telvevan.QRCode
{
    public class ExamMessageDataProvider : IDataProvider<Message>, IDataProvider<MessageEx>, IDataProvider<MessageExEx>
    {
        public Task<Message> GetData(ParameterCollection parameters) => null;

        System.Threading.Tasks.Task<MessageEx> IDataProvider<MessageEx>.GetData(ParameterCollection parameters) => null;

        System.Threading.Tasks.Task<MessageExEx> IDataProvider<MessageExEx>.GetData(ParameterCollection parameters) => null;
    }
}
