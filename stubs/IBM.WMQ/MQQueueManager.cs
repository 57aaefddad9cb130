// Stand-in for IBM MQ's .NET client (IBM.WMQ): the queue manager. No MQ server is contacted: the
// queues of queue manager QM reached at host:port are folders <root>/<host>_<port>/<QM>/<queue>, one
// file per message, so every channel, test or process that names the same host, port and queue
// manager shares them. <root> is appSettings "IBM.WMQ.StandIn.Root" or the environment variable
// IBM_WMQ_STANDIN_ROOT, else <temp>/ibm-wmq-standin.
using System;
using System.Collections;
using System.Configuration;
using System.IO;

namespace IBM.WMQ
{
    public class MQQueueManager
    {
        private readonly string _directory;

        public MQQueueManager(string queueManagerName, Hashtable properties)
        {
            if (string.IsNullOrWhiteSpace(queueManagerName))
                throw new MQException(MQC.MQCC_FAILED, MQC.MQRC_Q_MGR_NAME_ERROR);
            var host = properties?["hostname"] as string;
            if (string.IsNullOrWhiteSpace(host))
                throw new MQException(MQC.MQCC_FAILED, MQC.MQRC_HOST_NOT_AVAILABLE);
            var port = properties["port"] == null ? 1414 : Convert.ToInt32(properties["port"]);
            Name = queueManagerName;
            _directory = Path.Combine(Root, Safe(host) + "_" + port, Safe(queueManagerName));
            Connect();
        }

        public static string Root
        {
            get
            {
                var root = ConfigurationManager.AppSettings["IBM.WMQ.StandIn.Root"];
                if (string.IsNullOrWhiteSpace(root))
                    root = Environment.GetEnvironmentVariable("IBM_WMQ_STANDIN_ROOT");
                return string.IsNullOrWhiteSpace(root) ? Path.Combine(Path.GetTempPath(), "ibm-wmq-standin") : root;
            }
        }

        public string Name { get; }

        public bool IsConnected { get; private set; }

        public void Connect()
        {
            Directory.CreateDirectory(_directory);
            IsConnected = true;
        }

        public void Disconnect()
        {
            IsConnected = false;
        }

        /// <summary>Puts are written at once (no syncpoint), so there is nothing left to commit.</summary>
        public void Commit()
        {
            EnsureConnected();
        }

        public void Backout()
        {
            EnsureConnected();
        }

        public MQQueue AccessQueue(string queueName, int openOptions)
        {
            return AccessQueue(queueName, openOptions, null, null, null);
        }

        public MQQueue AccessQueue(string queueName, int openOptions, string queueManagerName, string dynamicQueueName, string alternateUserId)
        {
            EnsureConnected();
            if (string.IsNullOrWhiteSpace(queueName))
                throw new MQException(MQC.MQCC_FAILED, MQC.MQRC_OBJECT_NAME_ERROR);
            var directory = Path.Combine(_directory, Safe(queueName));
            Directory.CreateDirectory(directory);
            return new MQQueue(this, queueName, directory, openOptions);
        }

        internal void EnsureConnected()
        {
            if (!IsConnected)
                throw new MQException(MQC.MQCC_FAILED, MQC.MQRC_HCONN_ERROR);
        }

        private static string Safe(string name)
        {
            foreach (var c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name.Trim();
        }
    }
}
