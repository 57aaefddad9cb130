// Stand-in for IBM MQ's .NET client (IBM.WMQ): an opened queue. Each message is a JSON file named by
// put time and a sequence number; Get takes the oldest by renaming it first, so two readers never
// get the same message. The open options are checked as IBM MQ checks them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;

namespace IBM.WMQ
{
    public class MQQueue : IDisposable
    {
        private static int _sequence;
        private readonly MQQueueManager _manager;
        private readonly string _directory;
        private readonly int _openOptions;
        private bool _closed;

        internal MQQueue(MQQueueManager manager, string name, string directory, int openOptions)
        {
            _manager = manager;
            Name = name;
            _directory = directory;
            _openOptions = openOptions;
        }

        public string Name { get; }

        public int CurrentDepth
        {
            get
            {
                Check(MQC.MQOO_INQUIRE, MQC.MQRC_NOT_OPEN_FOR_INQUIRE);
                return Directory.GetFiles(_directory, "*.msg").Length;
            }
        }

        public void Put(MQMessage message)
        {
            Put(message, new MQPutMessageOptions());
        }

        /// <summary>
        /// The options are ignored, so no syncpoint or new-id option takes effect. A fresh
        /// MessageId always replaces the message's own, whereas IBM MQ keeps a given id unless
        /// asked for a new one.
        /// </summary>
        public void Put(MQMessage message, MQPutMessageOptions options)
        {
            Check(MQC.MQOO_OUTPUT, MQC.MQRC_NOT_OPEN_FOR_OUTPUT);
            var id = Guid.NewGuid().ToByteArray().Concat(BitConverter.GetBytes(DateTime.UtcNow.Ticks)).ToArray();
            message.MessageId = id;
            message.PutDateTime = DateTime.UtcNow;
            var stored = new StoredMessage
            {
                MessageId = id,
                CorrelationId = message.CorrelationId,
                Format = message.Format,
                CharacterSet = message.CharacterSet,
                Expiry = message.Expiry,
                PutDateTime = message.PutDateTime,
                Properties = new Dictionary<string, string>(message.Properties),
                Data = message.GetBytes(),
            };
            var name = $"{DateTime.UtcNow.Ticks:D20}-{Interlocked.Increment(ref _sequence):D10}-{Guid.NewGuid():N}";
            var temp = Path.Combine(_directory, name + ".tmp");
            File.WriteAllText(temp, JsonConvert.SerializeObject(stored));
            File.Move(temp, Path.Combine(_directory, name + ".msg"));
        }

        public void Get(MQMessage message)
        {
            Get(message, new MQGetMessageOptions());
        }

        /// <summary>
        /// The options are ignored: the call never waits, browses or matches on MessageId or
        /// CorrelationId, and expired messages are still returned. IBM MQ honours wait, match
        /// options and expiry.
        /// </summary>
        public void Get(MQMessage message, MQGetMessageOptions options)
        {
            Check(MQC.InputOptions, MQC.MQRC_NOT_OPEN_FOR_INPUT);
            foreach (var file in Directory.GetFiles(_directory, "*.msg").OrderBy(f => f, StringComparer.Ordinal))
            {
                var claimed = file + ".got";
                try
                {
                    File.Move(file, claimed);
                }
                catch (IOException)
                {
                    continue;
                }
                var stored = JsonConvert.DeserializeObject<StoredMessage>(File.ReadAllText(claimed));
                File.Delete(claimed);
                message.MessageId = stored.MessageId;
                message.CorrelationId = stored.CorrelationId;
                message.Format = stored.Format;
                message.CharacterSet = stored.CharacterSet;
                message.Expiry = stored.Expiry;
                message.PutDateTime = stored.PutDateTime;
                message.Properties.Clear();
                foreach (var property in stored.Properties ?? new Dictionary<string, string>())
                    message.Properties[property.Key] = property.Value;
                message.SetBytes(stored.Data);
                return;
            }
            throw new MQException(MQC.MQCC_FAILED, MQC.MQRC_NO_MSG_AVAILABLE);
        }

        public void Close()
        {
            _closed = true;
        }

        public void Dispose()
        {
            Close();
        }

        private void Check(int options, int reasonCode)
        {
            _manager.EnsureConnected();
            if (_closed)
                throw new MQException(MQC.MQCC_FAILED, 2019 /* MQRC_HOBJ_ERROR */);
            if ((_openOptions & options) == 0)
                throw new MQException(MQC.MQCC_FAILED, reasonCode);
        }

        private sealed class StoredMessage
        {
            public byte[] MessageId;
            public byte[] CorrelationId;
            public string Format;
            public int CharacterSet;
            public int Expiry;
            public DateTime PutDateTime;
            public Dictionary<string, string> Properties;
            public byte[] Data;
        }
    }
}
