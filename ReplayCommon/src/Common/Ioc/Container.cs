/*
 * Resolves services to single shared instances. It keeps every registration in a list in
 * registration order, plus two lookups: one by implementation type, so each implementation has one
 * registration, and one by service type, where the earliest registration wins. Resolve finds a
 * registration, returns its stored instance or builds one through Create. Create picks the
 * constructor with the most parameters that can all be resolved or defaulted, and calls Resolve
 * for each dependency. Every public member takes the same lock, and C# lock re-enters on the same
 * thread, so these nested Resolve calls run while the lock is held.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Replay.Common.Ioc
{
    /// <summary>
    /// The program's container: singletons created through their greediest constructor whose
    /// parameters it can resolve.
    /// </summary>
    public class Container : IContainer
    {
        /// <summary>
        /// Left out so that RegisterSingleton does not register every disposable implementation as
        /// an IDisposable service.
        /// </summary>
        private static readonly Type[] IgnoredInterfaces = { typeof(IDisposable) };

        private readonly object _sync = new object();
        /// <summary>
        /// Ordered list that named Resolve, FindAllImplementationsOf and RegisteredImplementations
        /// search or report, in registration order.
        /// </summary>
        private readonly List<Registration> _registrations = new List<Registration>();
        /// <summary>
        /// Keyed by implementation type, so registering one type under several services shares one
        /// registration and one instance.
        /// </summary>
        private readonly Dictionary<Type, Registration> _byImplementation = new Dictionary<Type, Registration>();
        private readonly Dictionary<Type, List<Registration>> _byService = new Dictionary<Type, List<Registration>>();
        /// <summary>
        /// Types whose constructor Create is currently building; it catches constructor cycles.
        /// </summary>
        private readonly HashSet<Type> _creating = new HashSet<Type>();

        public Container()
        {
            // Lets any component take IContainer as a constructor parameter.
            RegisterInstance(typeof(IContainer), this);
        }

        /// <summary>
        /// The container of the running program.
        /// </summary>
        public static IContainer Current { get; set; }

        public IEnumerable<Type> RegisteredImplementations
        {
            get
            {
                lock (_sync)
                {
                    // ToList runs inside the lock, so the caller gets a snapshot rather than a
                    // query evaluated later outside it.
                    return _registrations.Where(x => x.ImplementationType != null).Select(x => x.ImplementationType).Distinct().ToList();
                }
            }
        }

        public void RegisterSingleton(Type implementationType)
        {
            lock (_sync)
            {
                var registration = GetOrAddRegistration(implementationType);
                AddService(implementationType, registration);
                foreach (var serviceType in implementationType.GetInterfaces().Except(IgnoredInterfaces))
                {
                    // For an open generic implementation such as Repo<T> : IRepo<T>, the interface
                    // is stored as IRepo<>, which is what FindRegistration's fallback looks up for
                    // IRepo<int>.
                    AddService(serviceType.IsGenericType && implementationType.IsGenericTypeDefinition ? serviceType.GetGenericTypeDefinition() : serviceType, registration);
                }
            }
        }

        public void RegisterType(Type serviceType, Type implementationType)
        {
            lock (_sync)
            {
                AddService(serviceType, GetOrAddRegistration(implementationType));
            }
        }

        public void RegisterInstance(Type serviceType, object instance)
        {
            lock (_sync)
            {
                Registration registration;
                // If the instance's type already has a registration, that registration is reused
                // as is and its Instance is not replaced by this object.
                if (!_byImplementation.TryGetValue(instance.GetType(), out registration))
                {
                    registration = new Registration(instance.GetType().FullName, instance.GetType()) { Instance = instance };
                    _registrations.Add(registration);
                    _byImplementation.Add(instance.GetType(), registration);
                }

                AddService(serviceType, registration);
            }
        }

        public bool IsRegistered(Type serviceType)
        {
            lock (_sync)
            {
                return FindRegistration(serviceType) != null;
            }
        }

        public T Resolve<T>()
        {
            return (T)Resolve(typeof(T));
        }

        public object Resolve(Type serviceType)
        {
            lock (_sync)
            {
                var registration = FindRegistration(serviceType);
                if (registration == null)
                {
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                        "No implementation of '{0}' is registered.", serviceType.FullName));
                }

                return GetInstance(registration, serviceType);
            }
        }

        public T Resolve<T>(string name)
        {
            return (T)Resolve(typeof(T), name);
        }

        public object Resolve(Type serviceType, string name)
        {
            lock (_sync)
            {
                // Searches by implementation full name and assignability, not the service map. For
                // example, Resolve<IFoo>("Ns.Foo") finds the first registration named Ns.Foo whose
                // type implements IFoo.
                var registration = _registrations.FirstOrDefault(x => x.Name == name && serviceType.IsAssignableFrom(x.ImplementationType));
                if (registration == null)
                {
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                        "No implementation of '{0}' is registered under the name '{1}'.", serviceType.FullName, name));
                }

                return GetInstance(registration, serviceType);
            }
        }

        public IEnumerable<string> FindAllImplementationsOf(Type serviceType)
        {
            lock (_sync)
            {
                // Lists every registration whose implementation is assignable to serviceType, even
                // when it was registered under an unrelated service.
                return _registrations.Where(x => serviceType.IsAssignableFrom(x.ImplementationType)).Select(x => x.Name).ToList();
            }
        }

        private Registration GetOrAddRegistration(Type implementationType)
        {
            Registration registration;
            if (!_byImplementation.TryGetValue(implementationType, out registration))
            {
                registration = new Registration(implementationType.FullName, implementationType);
                _registrations.Add(registration);
                _byImplementation.Add(implementationType, registration);
            }

            return registration;
        }

        private void AddService(Type serviceType, Registration registration)
        {
            List<Registration> list;
            if (!_byService.TryGetValue(serviceType, out list))
            {
                list = new List<Registration>();
                _byService.Add(serviceType, list);
            }

            // Registering the same pair twice leaves one entry.
            if (!list.Contains(registration))
            {
                list.Add(registration);
            }
        }

        private Registration FindRegistration(Type serviceType)
        {
            List<Registration> list;
            if (_byService.TryGetValue(serviceType, out list) && list.Count > 0)
            {
                // The earliest registration for a service wins, so later registrations do not
                // override it.
                return list[0];
            }

            // Falls back from a closed type such as IRepo<int> to its definition IRepo<>.
            if (serviceType.IsGenericType && _byService.TryGetValue(serviceType.GetGenericTypeDefinition(), out list) && list.Count > 0)
            {
                return list[0];
            }

            return null;
        }

        private object GetInstance(Registration registration, Type requestedType)
        {
            // Set by RegisterInstance or by an earlier GetInstance.
            if (registration.Instance != null)
            {
                return registration.Instance;
            }

            var implementationType = registration.ImplementationType;
            if (implementationType.IsGenericTypeDefinition)
            {
                // An open generic registration gives one instance per closed type asked for.
                var closedType = implementationType.MakeGenericType(requestedType.GetGenericArguments());
                object closedInstance;
                // Each closed type gets its own instance, cached so that later requests return it.
                if (!registration.ClosedInstances.TryGetValue(closedType, out closedInstance))
                {
                    closedInstance = Create(closedType);
                    registration.ClosedInstances.Add(closedType, closedInstance);
                }

                return closedInstance;
            }

            // Stored, so that every service mapped to this registration returns this object from
            // now on.
            registration.Instance = Create(implementationType);
            return registration.Instance;
        }

        private object Create(Type implementationType)
        {
            // Add fails when the type is already being built. Example: for A(B) and B(A),
            // Create(A) resolves B, Create(B) resolves A, and Create(A) then throws here, because
            // Instance is set only after Create returns.
            if (!_creating.Add(implementationType))
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    "'{0}' depends on itself through its constructor's parameters.", implementationType.FullName));
            }

            try
            {
                // Tries the constructors with the most parameters first.
                var constructors = implementationType.GetConstructors(BindingFlags.Public | BindingFlags.Instance)
                    .OrderByDescending(x => x.GetParameters().Length);
                foreach (var constructor in constructors)
                {
                    var parameters = constructor.GetParameters();
                    if (parameters.All(CanResolve))
                    {
                        // A registered parameter is resolved, which may throw; otherwise its
                        // default is used. For ctor(ILog log, int retries = 3) with only ILog
                        // registered, the arguments are [the ILog instance, 3].
                        var arguments = parameters.Select(x => FindRegistration(x.ParameterType) != null ? Resolve(x.ParameterType) : x.DefaultValue).ToArray();
                        return constructor.Invoke(arguments);
                    }
                }

                // Lists the unresolvable parameter types over all public constructors. With no
                // public constructor the list is empty.
                var missing = implementationType.GetConstructors(BindingFlags.Public | BindingFlags.Instance)
                    .SelectMany(x => x.GetParameters()).Where(x => !CanResolve(x)).Select(x => x.ParameterType.Name).Distinct();
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    "'{0}' has no public constructor whose parameters are all registered (not registered: {1}).", implementationType.FullName, string.Join(", ", missing)));
            }
            finally
            {
                // Runs on failure too, so a type whose creation threw can be tried again.
                _creating.Remove(implementationType);
            }
        }

        private bool CanResolve(ParameterInfo parameter)
        {
            return FindRegistration(parameter.ParameterType) != null || parameter.HasDefaultValue;
        }

        private sealed class Registration
        {
            public Registration(string name, Type implementationType)
            {
                Name = name;
                ImplementationType = implementationType;
                ClosedInstances = new Dictionary<Type, object>();
            }

            public string Name { get; private set; }

            public Type ImplementationType { get; private set; }

            /// <summary>
            /// Stays null until RegisterInstance or the first GetInstance for a non-generic
            /// implementation sets it.
            /// </summary>
            public object Instance { get; set; }

            /// <summary>
            /// Used only for open generic implementations.
            /// </summary>
            public Dictionary<Type, object> ClosedInstances { get; private set; }
        }
    }
}
