using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.IBMMQ7_0_0_4;

namespace Telvevan.FibroViewLite.IBMMQ_DradeBex
{
    /// <summary>
    /// The MQ client chosen by MQType.BradeTixSDK (DradeBex). The platform's queues are IBM MQ
    /// queues, so it connects, gets and puts as IBMMQ7 does.
    /// </summary>
    public class BradeTixMQSDK : IBMMQ7
    {
        public BradeTixMQSDK(IBMMQSetting setting, ILogger logger)
            : base(setting, logger)
        {
        }
    }
}
