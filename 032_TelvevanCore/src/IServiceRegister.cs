/*
 * Declares registering types, named types, existing instances and singletons in a container under
 * one or more service types.
 */
using System;

namespace Telvevan.Core
{
    public interface IServiceRegister
    {
        void RegisterNamed(string v, Type type, Type namedType);
        void RegisterType(Type type, params Type[] asTypes);
        void RegisterInstance<T>(T instance, params Type[] asTypes) where T : class;
        void RegisterSingleton(Type type, Type[] asTypes);
    }
}
