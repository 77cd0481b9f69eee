/*
 * Fills an object's public [ExternalDependency] properties from the container and then calls its
 * [InitializationMethod]. For each type, it caches which members carry these attributes.
 * InitializeObject is the entry point, and GetDependencyStructure runs on the first request for
 * each type. Report commands rely on this order because their Initialize methods read the injected
 * services.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Utilities;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Utilities
{
    public sealed class DependencyInjector : IDependencyInjector
    {
        private readonly ConcurrentDictionary<Type, DependencyStructureInfo> _typesCache;
        private readonly IContainer _container;

        private readonly Type _externalDependencyAttribute = typeof(ExternalDependencyAttribute);
        private readonly Type _initializationMethodAttribute = typeof(InitializationMethodAttribute);

        public DependencyInjector(IContainer container)
        {
            _container = container;
            _typesCache = new ConcurrentDictionary<Type, DependencyStructureInfo>();
        }

        public void InitializeObject(object target)
        {
            Type type = target.GetType();
            // GetOrAdd may run the factory more than once when threads race on a new type, but
            // only one result is kept.
            DependencyStructureInfo info = _typesCache.GetOrAdd(type, GetDependencyStructure);

            foreach (PropertyInfo dependencyProperty in info.DependencyProperties)
            {
                // Each property is resolved by its declared type. Inherited public properties,
                // such as those on ReportCommand, are included.
                dependencyProperty.SetValue(target, _container.Resolve(dependencyProperty.PropertyType), null);
            }

            if (info.InitializationMethod != null)
            {
                try
                {
                    info.InitializationMethod.Invoke(target, null);
                }
                catch (TargetInvocationException ex)
                {
                    // The reflection wrapper is dropped: the method's own exception becomes the
                    // inner exception, under a message naming the type.
                    throw new InvalidOperationException(
                        SafeFormatter.Format(UtilitiesLocalization.Culture, UtilitiesLocalization.ObjectInitializationFailed, new object[] { type }),
                        ex.InnerException);
                }
            }
        }

        private DependencyStructureInfo GetDependencyStructure(Type type)
        {
            return new DependencyStructureInfo
                {
                    DependencyProperties =
                        type.GetProperties().Where(x => x.IsDefined(_externalDependencyAttribute, true)),
                    InitializationMethod = type.GetMethods()
                                               .SingleOrDefault(x => x.IsDefined(_initializationMethodAttribute, true))
                };
        }
    }
}
