/*
 * Gives failed activations their own exception type, visible only inside this assembly, with the
 * usual exception constructors including the serialization one.
 */
using System;
using System.Runtime.Serialization;

namespace Telvevan.FibroViewLite.Client
{
    [Serializable]
    internal class ActivationFailException : Exception
    {
        public ActivationFailException()
        {
        }

        public ActivationFailException(string message) : base(message)
        {
        }

        public ActivationFailException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected ActivationFailException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
