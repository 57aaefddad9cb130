// Stand-in for IBM MQ's .NET client (IBM.WMQ): the exception every failed MQ call throws.
using System;

namespace IBM.WMQ
{
    public class MQException : Exception
    {
        public MQException(int completionCode, int reasonCode)
            : base($"MQRC {reasonCode} (completion code {completionCode})")
        {
            CompletionCode = completionCode;
            ReasonCode = reasonCode;
        }

        public int CompletionCode { get; }

        public int ReasonCode { get; }

        public int Reason => ReasonCode;
    }
}
