/*
 * Internal exception with the usual four constructors: none, message, message plus inner
 * exception, and the protected serialization one, each passing straight to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Telvevan.Core.Modularity
{
    [Serializable]
    class ModuleNotFoundException : Exception
    {
        public ModuleNotFoundException()
        {
        }

        public ModuleNotFoundException(string message) : base(message)
        {
        }

        public ModuleNotFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected ModuleNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
