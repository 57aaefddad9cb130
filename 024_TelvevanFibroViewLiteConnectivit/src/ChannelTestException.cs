/*
 * Exception type for channel test failures, with the standard constructor set, including the
 * protected serialization constructor that [Serializable] needs to restore the base Exception
 * data.
 */
using System;
using System.Runtime.Serialization;

namespace Telvevan.FibroViewLite.Connectivity
{
    [Serializable]
    class ChannelTestException : Exception
    {
        public ChannelTestException()
        {
        }

        public ChannelTestException(string message) : base(message)
        {
        }

        public ChannelTestException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected ChannelTestException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
