/*
 * Public exception with the usual four constructors, each handing its arguments to Exception
 * unchanged; the protected one rebuilds the instance from serialization data.
 */
using System;
using System.Runtime.Serialization;

namespace Telvevan.Core.Modularity
{
    [Serializable]
    public class ModuleRestoreException : Exception
    {
        public ModuleRestoreException()
        {
        }

        public ModuleRestoreException(string message) : base(message)
        {
        }

        public ModuleRestoreException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected ModuleRestoreException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
