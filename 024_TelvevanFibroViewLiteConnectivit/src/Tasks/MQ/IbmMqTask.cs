/*
 * Shared IBM MQ plumbing for the get and put tasks. Each task instance has one MQQueueManager,
 * created from Setting on first use, and a file writer that keeps a copy of each message read or
 * sent. CanExecute validates the setting and connects, turning exceptions into result errors.
 * GetMessage and SendMessage let exceptions reach the subclass's Execute, and both call
 * EnsureMQConnection before opening the queue, which reconnects the manager on every call.
 */
namespace Telvevan.FibroViewLite.Connectivity.Tasks.MQ
{
    using Telvevan.Core.Connectivity;
    using Telvevan.FibroViewLite.Connectivity.Model;
    using IBM.WMQ;
    using System;
    using System.Collections;
    using System.Collections.Generic;

    public abstract class IbmMqTask : ITask
    {
        /// <summary>
        /// Created lazily by EnsureMQConnection and reused across calls.
        /// </summary>
        private MQQueueManager _mqQueueManager;
        /// <summary>
        /// Created in the constructor, which also creates the writer's in and out folders.
        /// </summary>
        private MQMessageFileWriter _mqFileWriter;

        public abstract string Name { get; }

        public abstract ITaskResult Execute();

        public IbmMqConnectionSetting Setting { get; }

        /// <summary>
        /// False until a connection has been made.
        /// </summary>
        public bool IsConnected => (this._mqQueueManager != null) && this._mqQueueManager.IsConnected;

        public IbmMqTask(IbmMqConnectionSetting setting)
        {
            this.Setting = setting ?? throw new ArgumentNullException(nameof(setting));
            _mqFileWriter = new MQMessageFileWriter(setting);
        }

        public ITaskResult CanExecute()
        {
            TaskResult result = new TaskResult();
            try
            {
                result.Info($"start to connect to IBM MQ");
                // Setting problems are added as errors but do not stop the connection attempt that
                // follows.
                this.CheckMQSetting(Setting, ref result);
                this.EnsureMQConnection();
                result.Info($"IBM MQ IsConnected={IsConnected}");
            }
            catch (Exception ex)
            {
                result.Error($"error occours to connect to IBM MQ", ex);
            }
            return result;
        }

        /// <summary>
        /// Each failed check adds its own error, so one call can report several problems; a valid
        /// port lies in 1 to 65535.
        /// </summary>
        private void CheckMQSetting(IbmMqConnectionSetting setting, ref TaskResult result)
        {
            if (setting == null)
            {
                result.Error("MQ Setting is null or empty.");
            }
            if (this.Setting.MessageHandler == null)
            {
                result.Error("MQ setting.MessageHandler is null.");
            }
            if (string.IsNullOrWhiteSpace(this.Setting.Host))
            {
                result.Error("MQ setting.Host is null or empty.");
            }
            if (setting.Port < 1 || this.Setting.Port > 65535)
            {
                result.Error("MQ setting.Port is out of range (1~65535).");
            }
            if (string.IsNullOrWhiteSpace(this.Setting.QueueManager))
            {
                result.Error("MQ setting.QueueManager is null or empty.");
            }
            if (string.IsNullOrWhiteSpace(this.Setting.QueueName))
            {
                result.Error("MQ setting.QueueName is null or empty.");
            }
        }

        public IDictionary<string, string> GetMessage()
        {
            // When Setting.OpenOptions is present it replaces the default input, output and
            // inquire options entirely.
            var openOptions = Setting.OpenOptions ?? MQConstants.MQOO_INPUT_AS_Q_DEF | MQConstants.MQOO_OUTPUT | MQConstants.MQOO_INQUIRE;
            var queueName = Setting.QueueName;

            var result = new Dictionary<string, string>();
            EnsureMQConnection();
            using (var destination = _mqQueueManager.AccessQueue(queueName, openOptions, null, null, null))
            {
                // Depth is read once when the queue is opened, so at most that many gets run: with
                // a depth of 5, only 5 messages are read even if more arrive meanwhile.
                int depth = destination.CurrentDepth;
                while (depth-- > 0)
                {
                    MQMessage message = new MQMessage();
                    MQGetMessageOptions gmo = new MQGetMessageOptions();

                    // If the first get fails, the exception propagates. Once at least one message
                    // has been read, an MQ error ends the loop and the messages collected so far
                    // are returned.
                    try
                    {
                        destination.Get(message, gmo);
                    }
                    catch (MQException) when (result.Count > 0)
                    {
                        break;
                    }

                    // Empty messages are consumed but not recorded or written to file.
                    if (message.DataLength > 0)
                    {
                        // The map key and the file name use the same hex form of the message id.
                        var msgId = BytesToHexString(message.MessageId);
                        var msg = message.ReadString(message.DataLength);
                        result.Add(msgId, msg);
                        _mqFileWriter.MessageIn(msgId, msg);
                    }
                }
            }
            return result;
        }

        public string SendMessage(string message, IDictionary<string, string> headers = null)
        {
            string msgId = null;
            try
            {
                // The default open options apply only when Setting.OpenOptions is null.
                var openOptions = Setting.OpenOptions ?? MQConstants.MQOO_OUTPUT | MQConstants.MQOO_PASS_ALL_CONTEXT;
                var queueName = Setting.QueueName;
                EnsureMQConnection();
                using (var destination = _mqQueueManager.AccessQueue(queueName, openOptions, null, null, null))
                {
                    // The format name is padded to eight characters, the fixed length of MQ format
                    // names. CharacterSet comes from Setting.CCSID, and WriteString encodes the
                    // body in that character set.
                    MQMessage mqMessage = new MQMessage()
                    {
                        // MQSTR STRING MESSAGE
                        Format = "MQSTR   ",
                        CharacterSet = Setting.CCSID
                    };

                    // Headers become string properties of the message and are set before the body
                    // is written.
                    if (headers != null && headers.Count > 0)
                    {
                        foreach (var kv in headers)
                        {
                            mqMessage.SetStringProperty(kv.Key, kv.Value);
                        }
                    }
                    mqMessage.WriteString(message);

                    MQPutMessageOptions pmo = new MQPutMessageOptions();
                    // An expiry of -1 means the message never expires.
                    mqMessage.Expiry = -1;

                    destination.Put(mqMessage, pmo);
                    _mqQueueManager.Commit();
                    msgId = BytesToHexString(mqMessage.MessageId);
                    return msgId;
                }
            }
            finally
            {
                // Runs on failure too; msgId is then null, and the writer names the file by
                // timestamp instead.
                _mqFileWriter.MessageOut(msgId, message, headers);
            }
        }

        /// <summary>
        /// Creates the manager only once, passing host, port, channel and credentials as connection
        /// properties, then calls TryReconnect on every call.
        /// </summary>
        protected void EnsureMQConnection()
        {
            if (this._mqQueueManager == null)
            {
                Hashtable properties = new Hashtable();
                properties.Add("hostname", Setting.Host);
                properties.Add("port", Setting.Port);
                properties.Add("channel", Setting.Channel);
                properties.Add("userID", Setting.User);
                properties.Add("password", Setting.Password);
                _mqQueueManager = new MQQueueManager(Setting.QueueManager, properties);
            }
            TryReconnect();
        }

        /// <summary>
        /// Disconnects a live connection, ignoring any error while doing so, then connects if not
        /// connected, so each call ends on a new connection. A failing Connect propagates.
        /// </summary>
        private void TryReconnect()
        {
            if (_mqQueueManager != null)
            {
                try
                {
                    if (_mqQueueManager.IsConnected)
                        _mqQueueManager.Disconnect();
                }
                catch (Exception)
                {
                    // ignored
                }

                if (!_mqQueueManager.IsConnected)
                    _mqQueueManager.Connect();
            }
        }

        /// <summary>
        /// Two uppercase hex digits per byte, e.g. {0x0A, 0xFF} gives '0AFF'; null gives an empty
        /// string.
        /// </summary>
        private string BytesToHexString(byte[] bytes)
        {
            string result = string.Empty;
            if (bytes != null)
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    result += bytes[i].ToString("X2");
                }
            }
            return result;
        }

        private string MinifyXml(string raw)
        {
            string doubleSpaceCleanupPattern = $@"\s*\<\!\-\-((?!\-\-\>)[\s\S])*\-\-\>\s*";
            System.Text.RegularExpressions.RegexOptions options = System.Text.RegularExpressions.RegexOptions.Multiline;
            System.Text.RegularExpressions.Regex doubleSpaceCleanup = new System.Text.RegularExpressions.Regex(doubleSpaceCleanupPattern, options);
            raw = doubleSpaceCleanup.Replace(raw, string.Empty);
            return raw;
        }
    }
}
