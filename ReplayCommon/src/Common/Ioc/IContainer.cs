using System;
using System.Collections.Generic;

namespace Replay.Common.Ioc
{
    /// <summary>
    /// Creates and keeps the program's services; each registration has a name (its implementation's full name).
    /// </summary>
    public interface IContainer
    {
        /// <summary>
        /// Registers the implementation under its own type and under every interface it implements;
        /// its one instance is created, with its constructor's dependencies, when first resolved.
        /// </summary>
        void RegisterSingleton(Type implementationType);

        void RegisterType(Type serviceType, Type implementationType);

        void RegisterInstance(Type serviceType, object instance);

        bool IsRegistered(Type serviceType);

        T Resolve<T>();

        object Resolve(Type serviceType);

        T Resolve<T>(string name);

        object Resolve(Type serviceType, string name);

        /// <summary>
        /// The names of the registrations whose implementation is of the type given, in the order registered.
        /// </summary>
        IEnumerable<string> FindAllImplementationsOf(Type serviceType);

        /// <summary>
        /// The implementation types registered, in the order registered.
        /// </summary>
        IEnumerable<Type> RegisteredImplementations { get; }
    }
}
