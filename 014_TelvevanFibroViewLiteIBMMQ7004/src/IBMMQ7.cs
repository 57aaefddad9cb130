/*
 * Wraps one IBM MQ queue manager connection for putting string messages on, and reading them from,
 * a single configured queue. CanExecute validates the settings and connects, Execute reads through
 * Listen, and SendMessage puts, commits and returns the message id in hex. The mQQueueManager
 * field is the shared connection state: Connect creates it only when it is null, Disconnect clears
 * it, and SendMessage and Listen use it. ReceiveMessage is a single dictionary reused by every
 * Listen call, so a result returned earlier is cleared by the next call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Telvevan.Core;
using Telvevan.Core.Connectivity;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.IBMMQ.Common;
using IBM.WMQ;

namespace Telvevan.FibroViewLite.IBMMQ7_0_0_4
{
    public class IBMMQ7 : IMQService, ITask
    {
        private IBMMQSetting Setting { get; }
        public MQQueueManager mQQueueManager = null;
        /// <summary>
        /// True whenever the manager object exists, even if its own connection has dropped;
        /// assignments through the setter are ignored.
        /// </summary>
        public bool IsConnected { get { return mQQueueManager != null; } set { } }
        /// <summary>
        /// Listen clears and refills this same instance, and Execute hands it out as Data.
        /// </summary>
        public IDictionary<string, object> ReceiveMessage = null;
        private readonly ILogger logger;

        public IBMMQ7(IBMMQSetting setting, ILogger logger)
        {
            this.Setting = setting;
            this.logger = logger;
            this.logger.Info(" IBM MQ Version : "+ "7.5.0.0");
            this.ReceiveMessage = new Dictionary<string, object>();
        }

        /// <summary>
        ///  检查参数，尝试连接到IBM MQ请求数快
        /// </summary>
        public ITaskResult CanExecute()
        {
            // Validation problems are added to taskResult without stopping, so Connect is still
            // attempted; a connection exception adds its message through the catch.
            TaskResult taskResult = new TaskResult();
            try
            {
                this.logger.Info("start to connect to IBM MQ");
                CheckMQSetting(Setting, ref taskResult);
                this.Connect();
                logger.Info($"IBM MQ IsConnected={this.IsConnected} ");
            }
            catch (Exception ex)
            {
                this.logger.Info($"error occours to connect to IBM MQ,{ex}");
                taskResult.Error(ex.Message);
            }
            return taskResult;
        }

        public void Connect()
        {
            // Repeated calls reuse the existing manager; a new connection is made only after
            // Disconnect has set the field to null.
            if (this.mQQueueManager == null)
            {
                var properties = new Hashtable();
                properties.Add("hostname", Setting.Host);
                properties.Add("channel", Setting.Channel);
                properties.Add("port", Setting.Port);
                properties.Add("userID", Setting.User);
                properties.Add("password", Setting.Password);
                this.mQQueueManager = new MQQueueManager(Setting.QueueManager, properties);
            }
        }

        public void Disconnect()
        {
            if (this.mQQueueManager != null)
            {
                // The field is cleared whether or not the manager still reported a connection, so
                // the next Connect builds a new one.
                if (this.mQQueueManager.IsConnected)
                    this.mQQueueManager.Disconnect();
                this.logger.Info($"mQQueueManager Disconnect IsConnected:{this.mQQueueManager.IsConnected}");
                this.mQQueueManager = null;
            }
        }

        public ITaskResult Execute()
        {
            // Data is set only for a non-empty dictionary; a null from Listen, when no queue could
            // be opened, leaves just the info text.
            var ret = new TaskResult().Info($"start to GET messages from {this.Setting.MQType}.");
            var dic = Listen();
            if (dic != null && dic.Count>0)
            {
                ret.Data = dic;
            }
            return ret;
        }

        public string SendMessage(string message)
        {
            try
            {
                MQMessage queueMessage;
                MQPutMessageOptions putMQMessageOptions;
                // The configured OpenOptions wins; 532 is the fallback here, while Listen falls
                // back to 33.
                int openOptions = Setting.OpenOptions ?? 532;
                string queueName = Setting.QueueName;
                logger.Info($"SendMessage openOptions={openOptions}");
                // With no manager, the null-conditional gives a null queue, Put then throws, and
                // the catch returns null.
                using (MQQueue queue = mQQueueManager?.AccessQueue(queueName, openOptions, null, null, null))
                {
                    putMQMessageOptions = new MQPutMessageOptions();
                    queueMessage = new MQMessage();
                    queueMessage.Format = MQC.MQFMT_STRING;
                    queueMessage.CharacterSet = Setting.CCSID;
                    queueMessage.WriteString(message);
                    queueMessage.Expiry = MQC.MQEI_UNLIMITED;// Default: The expiry time is unlimited（默认不失效）
                    queue.Put(queueMessage, putMQMessageOptions);
                    // The put is committed through the queue manager before the message id is read
                    // and returned.
                    mQQueueManager.Commit();
                    // The id is set by Put; each byte becomes two uppercase hex digits, so bytes
                    // 0x0A, 0xFF give "0AFF".
                    var messageId = BytesToHexString(queueMessage.MessageId);
                    logger.Info("MQ SendMessage BytesToHexStringmessageId =" + messageId + ".");
                    return messageId;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return null;
            }
        }
		
		/// <summary>
		/// Returns an empty string for a null or empty array.
		/// </summary>
		private string BytesToHexString(byte[] bytes)
        {
            var hex = string.Empty;
            if (bytes!=null)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    hex += bytes[i].ToString("X2");
                }
            }
            return hex;
        }

        /// <summary>
        /// Each check logs and adds its own error without returning, so one call reports every
        /// problem found.
        /// </summary>
        private void CheckMQSetting(IBMMQSetting setting, ref TaskResult result)
        {
            if (setting == null)
            {
                result.Error("MQ Setting is null or empty.");
                logger.Info("MQ Setting is null or empty.");
            }

            if (string.IsNullOrWhiteSpace(Setting.Host))
            {
                logger.Info("MQ setting.Host is null or empty.");
                result.Error("MQ setting.Host is null or empty.");
            }

            // Only ports 1 to 65535 pass; 0 and 70000 both fail.
            if (setting.Port < 1 || Setting.Port > 65535)
            {
                logger.Info("MQ setting.Port is out of range (1~65535).");
                result.Error("MQ setting.Port is out of range (1~65535).");
            }

            if (string.IsNullOrWhiteSpace(Setting.QueueManager))
            {
                logger.Info("MQ setting.QueueManager is null or empty.");
                result.Error("MQ setting.QueueManager is null or empty.");
            }

            if (string.IsNullOrWhiteSpace(Setting.QueueName))
            {
                logger.Info("MQ setting.QueueName is null or empty.");
                result.Error("MQ setting.QueueName is null or empty.");
            }
        }

        public IDictionary<string,object> Listen()
        {
            // Each call returns only what it read itself: "msg" holds one message, and the rest wait
            // for the next call.
            ReceiveMessage.Clear();
            try
            {
                string queueName = Setting.QueueName;
                int openOptions = Setting.OpenOptions ?? 33;
                logger.Info($"Listen openOptions={openOptions}");
                using (MQQueue queue = this.mQQueueManager?.AccessQueue(queueName, openOptions, null, null, null))
                {
                    // Returning null here, rather than the dictionary, tells Execute there is no
                    // data.
                    if (queue == null) return null;
                    // The depth is read once, so the loop runs at most that many gets even if
                    // messages arrive meanwhile.
                    int queueDepth = queue.CurrentDepth;
                    // Example: depth 3, first message zero length, second with text: two gets run,
                    // the empty message is consumed without being stored, and the loop stops once
                    // "msg" exists.
                    while (queueDepth-- > 0 && !ReceiveMessage.ContainsKey("msg"))
                    {
                        MQMessage queueMessage = new MQMessage();
                        MQGetMessageOptions getMQMessageOptions = new MQGetMessageOptions();
                        queue.Get(queueMessage, getMQMessageOptions);

                        if (queueMessage.DataLength > 0)
                        {
                            var messageContent = queueMessage.ReadString(queueMessage.DataLength);
                            ReceiveMessage.Add("msg", messageContent);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors come back in the dictionary instead of being thrown, beside any "msg"
                // already read, and Execute passes them on as Data.
                ReceiveMessage.Add("error", ex.Message);
            }
           
            return ReceiveMessage;
        }
    }
}
