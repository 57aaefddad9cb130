/*
 * Implements IDataProvider for Message, MessageEx and MessageExEx. Only the Message version is
 * public; the other two are explicit interface implementations, so they can be called only through
 * an IDataProvider<MessageEx> or IDataProvider<MessageExEx> reference.
 */
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.Service;
using System.Threading.Tasks;

namespace Telvevan.Business.Interface.UserCase
{
    public class ExamMessageDataProvider : IDataProvider<Message>, IDataProvider<MessageEx>, IDataProvider<MessageExEx>
    {
        public Task<Message> GetData(ParameterCollection parameters)
        {
            return null;
        }
        Task<MessageEx> IDataProvider<MessageEx>.GetData(ParameterCollection parameters)
        {
            return null;
        }
        Task<MessageExEx> IDataProvider<MessageExEx>.GetData(ParameterCollection parameters)
        {
            return null;
        }  
    }



}
