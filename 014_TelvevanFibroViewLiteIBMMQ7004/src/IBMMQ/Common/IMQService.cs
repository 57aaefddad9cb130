using System.Collections.Generic;

namespace Telvevan.FibroViewLite.IBMMQ.Common
{
    /// <summary>
    /// An MQ client as the IBMMQ_New listener and publisher use it: CanExecute connects and checks
    /// the setting, Execute drains the queue into a dictionary, SendMessage puts one message and
    /// returns its id (null when it was not sent).
    /// </summary>
    public interface IMQService : Telvevan.Core.ITask
    {
        bool IsConnected { get; set; }

        void Connect();

        void Disconnect();

        string SendMessage(string message);

        IDictionary<string, object> Listen();
    }
}
