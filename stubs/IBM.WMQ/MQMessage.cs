// Stand-in for IBM MQ's .NET client (IBM.WMQ): a message (body bytes written and read as strings in
// the message's CCSID, string properties, id, format, expiry) and the get/put option objects.
using System;
using System.Collections.Generic;
using System.Text;

namespace IBM.WMQ
{
    /// <summary>
    /// Only string bodies and string properties are supported here, whereas IBM MQ's MQMessage also
    /// writes and reads integers and bytes and keeps typed properties.
    /// </summary>
    public class MQMessage
    {
        private byte[] _data = new byte[0];
        private int _readPosition;

        public string Format { get; set; } = MQC.MQFMT_NONE;

        /// <summary>Coded character set id of the body: 1208 UTF-8, 1200 UTF-16, 819 ISO-8859-1, else the Windows code page of that number.</summary>
        public int CharacterSet { get; set; } = 1208;

        public int Expiry { get; set; } = MQC.MQEI_UNLIMITED;

        public byte[] MessageId { get; set; } = new byte[24];

        public byte[] CorrelationId { get; set; } = new byte[24];

        public DateTime PutDateTime { get; set; }

        internal Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();

        public int DataLength => _data.Length - _readPosition;

        public int MessageLength => _data.Length;

        public void WriteString(string text)
        {
            var bytes = GetEncoding(CharacterSet).GetBytes(text ?? string.Empty);
            var data = new byte[_data.Length + bytes.Length];
            Buffer.BlockCopy(_data, 0, data, 0, _data.Length);
            Buffer.BlockCopy(bytes, 0, data, _data.Length, bytes.Length);
            _data = data;
        }

        /// <summary>Reads up to <paramref name="length"/> characters from the read position.</summary>
        public string ReadString(int length)
        {
            var text = GetEncoding(CharacterSet).GetString(_data, _readPosition, _data.Length - _readPosition);
            if (text.Length > length)
                text = text.Substring(0, length);
            _readPosition += GetEncoding(CharacterSet).GetByteCount(text);
            return text;
        }

        public void SetStringProperty(string name, string value)
        {
            Properties[name] = value;
        }

        public string GetStringProperty(string name)
        {
            if (Properties.TryGetValue(name, out var value))
                return value;
            throw new MQException(MQC.MQCC_FAILED, 2471 /* MQRC_PROPERTY_NOT_AVAILABLE */);
        }

        public void ClearMessage()
        {
            _data = new byte[0];
            _readPosition = 0;
        }

        internal byte[] GetBytes() => _data;

        internal void SetBytes(byte[] data)
        {
            _data = data ?? new byte[0];
            _readPosition = 0;
        }

        internal static Encoding GetEncoding(int ccsid)
        {
            switch (ccsid)
            {
                case 0:
                case 1208:
                    return new UTF8Encoding(false);
                case 1200:
                    return Encoding.BigEndianUnicode;
                case 819:
                    return Encoding.GetEncoding(28591);
                case 1381:
                case 1386:
                    return Encoding.GetEncoding(936);
                case 5488:
                    return Encoding.GetEncoding(54936);
                default:
                    return Encoding.GetEncoding(ccsid);
            }
        }
    }

    public class MQGetMessageOptions
    {
        public int Options { get; set; }

        public int WaitInterval { get; set; }
    }

    public class MQPutMessageOptions
    {
        public int Options { get; set; }
    }
}
