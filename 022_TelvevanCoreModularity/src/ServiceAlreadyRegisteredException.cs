/*
 * Internal exception that ModuleManager.RegisterApi throws when an API id is already in its table;
 * the ApiRegistration constructor keeps the rejected registration in a private field, and the
 * other constructors pass their arguments to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Telvevan.Core.Modularity
{
    [Serializable]
    class ServiceAlreadyRegisteredException : Exception
    {
        private ApiRegistration serviceRegistration;

        public ServiceAlreadyRegisteredException()
        {
        }

        public ServiceAlreadyRegisteredException(ApiRegistration serviceRegistration)
        {
            this.serviceRegistration = serviceRegistration;
        }

        public ServiceAlreadyRegisteredException(string message) : base(message)
        {
        }

        public ServiceAlreadyRegisteredException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected ServiceAlreadyRegisteredException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
