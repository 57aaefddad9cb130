/*
 * Exception that ModuleManager.Load throws, wrapping the original error, when loading a module
 * assembly or creating its modules fails; the protected constructor supports serialization.
 */
using System;
using System.Runtime.Serialization;

namespace Telvevan.Core.Modularity
{
    [Serializable]
    public class ModuleLoadException : Exception
    {
        public ModuleLoadException()
        {
        }

        public ModuleLoadException(string message) : base(message)
        {
        }

        public ModuleLoadException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected ModuleLoadException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
