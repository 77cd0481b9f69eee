/*
 * Runs the program's services as one process. Services registered with AddService are resolved
 * from the container and initialized in dependency order. Each started service's service contracts
 * are then opened as web endpoints below the base address, next to a status endpoint at the base
 * address itself. Start does both steps, while StartListening and StopListening only open and
 * close endpoints. A start failure is recorded under the type's full name, which keeps that
 * service out of the endpoints and lets RetryToStartFailedServices try it again. Stop cancels the
 * shutdown token, raises ShuttingDown on the first call, closes the endpoints and disposes the
 * started services from last to first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Threading;
using Replay.Common.Ioc;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Hosting;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.ServiceHost.Implementation.Hosting
{
    /// <summary>
    /// Starts the registered services in the order their dependencies give, serves their service
    /// contracts over HTTP below the base address, and stops them in the reverse order.
    /// </summary>
    public sealed class ServiceHost : IServiceHost, IServicesContainer, IWebServer, IDisposable
    {
        /// <summary>
        /// Relative path below the base address under which every contract is served;
        /// GetContractPath supplies the segment after it.
        /// </summary>
        private const string ContractsPath = "api/core/";

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IContainer _container;
        /// <summary>
        /// Services in the order AddService got them; OrderByDependencies returns a new list, so
        /// this one is never reordered.
        /// </summary>
        private readonly List<Type> _services = new List<Type>();
        /// <summary>
        /// Instances that started, in start order; Stop walks it from the end so a service is
        /// disposed before those it depends on.
        /// </summary>
        private readonly List<object> _started = new List<object>();
        /// <summary>
        /// Hosts that opened successfully; a non-empty list makes StartListening do nothing.
        /// </summary>
        private readonly List<WebServiceHost> _hosts = new List<WebServiceHost>();
        /// <summary>
        /// Start failures keyed by the service type's full name; a retry removes the key before
        /// trying again.
        /// </summary>
        private readonly ConcurrentDictionary<string, Exception> _failed = new ConcurrentDictionary<string, Exception>();
        /// <summary>
        /// Canceled by the first Stop; whether it is canceled tells Stop and Dispose that shutdown
        /// has already begun.
        /// </summary>
        private readonly CancellationTokenSource _shutdown = new CancellationTokenSource();
        private WebServerConfiguration _webServerConfiguration;

        public ServiceHost(ServiceHostConfiguration configuration, IContainer container)
        {
            Configuration = configuration;
            ServiceBaseUri = new Uri(configuration.ServiceBaseAddress.TrimEnd('/') + "/");
            _container = container;
            // The host registers itself under its three interfaces so that services resolved later
            // can take it as a dependency.
            container.RegisterInstance(typeof(IServiceHost), this);
            container.RegisterInstance(typeof(IServicesContainer), this);
            container.RegisterInstance(typeof(IWebServer), this);
            _webServerConfiguration = new WebServerConfiguration { ServiceBaseAddress = ServiceBaseUri };
        }

        public ServiceHostConfiguration Configuration { get; private set; }

        public Uri ServiceBaseUri { get; private set; }

        public CancellationToken ShutdownCancellationToken
        {
            get { return _shutdown.Token; }
        }

        public event EventHandler ShuttingDown;

        /// <summary>
        /// The web server's endpoints as the services set them (the contracts are served below <see cref="ServiceBaseUri"/>).
        /// </summary>
        WebServerConfiguration IWebServer.Configuration
        {
            get { return _webServerConfiguration; }
            set { _webServerConfiguration = value; }
        }

        public IDictionary<string, Exception> ServicesFailedToInitialize
        {
            // Returns a copy, so callers get a snapshot and can't change the recorded failures.
            get { return new Dictionary<string, Exception>(_failed); }
        }

        /// <summary>
        /// The services started, in the order they were started.
        /// </summary>
        public IEnumerable<object> StartedServices
        {
            get { return _started.ToList(); }
        }

        /// <summary>
        /// The addresses at which service contracts are served.
        /// </summary>
        public IEnumerable<Uri> ServedAddresses
        {
            // Collects the endpoint addresses of every opened host, the status one included, into
            // a list at the time of the call.
            get { return _hosts.SelectMany(x => x.Description.Endpoints).Select(x => x.Address.Uri).ToList(); }
        }

        /// <summary>
        /// Registers a service with the container, to be started by <see cref="Start"/>.
        /// </summary>
        public void AddService(Type implementationType)
        {
            // The singleton registration lets StartService and StartListening both resolve the
            // service by its type.
            _container.RegisterSingleton(implementationType);
            _services.Add(implementationType);
        }

        public void Start()
        {
            // The order is worked out before any service starts, so a dependency cycle throws here
            // with nothing started.
            foreach (var serviceType in OrderByDependencies(_services))
            {
                StartService(serviceType);
            }

            // Endpoints open only after every start attempt, so services that failed are left out
            // of them.
            StartListening();
        }

        /// <summary>
        /// Serves the status and the contracts of the started services, unless they are served already.
        /// </summary>
        public void StartListening()
        {
            if (_hosts.Count > 0)
            {
                return;
            }

            // The status endpoint takes an empty path, so it answers at the base address itself.
            OpenHost(typeof(ServiceHostStatus), new ServiceHostStatus(this), string.Empty);
            foreach (var serviceType in _services.Where(x => !_failed.ContainsKey(x.FullName)))
            {
                // Only interfaces the service type implements that carry ServiceContractAttribute
                // directly become endpoints, one host each; a service with none is started but not
                // served.
                foreach (var contract in serviceType.GetInterfaces().Where(x => x.IsDefined(typeof(ServiceContractAttribute), false)))
                {
                    OpenHost(contract, _container.Resolve(serviceType), ContractsPath + GetContractPath(contract));
                }
            }
        }

        public void RetryToStartFailedServices()
        {
            // Only the failed services are ordered among themselves; services that already started
            // are not in this list and are not started again.
            foreach (var serviceType in OrderByDependencies(_services.Where(x => _failed.ContainsKey(x.FullName)).ToList()))
            {
                Exception ignored;
                // The old failure is dropped first; if the service fails again, StartService
                // records the new failure under the same key.
                _failed.TryRemove(serviceType.FullName, out ignored);
                StartService(serviceType);
            }
        }

        public void Stop()
        {
            // Read before Cancel, so only the call that actually cancels raises ShuttingDown and
            // repeated Stop calls notify once.
            var firstStop = !_shutdown.IsCancellationRequested;
            _shutdown.Cancel();
            if (firstStop)
            {
                try
                {
                    ShuttingDown?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception exception)
                {
                    // A failing handler is logged and shutdown carries on.
                    _logger.WarnException(exception, "A shutdown handler failed.");
                }
            }
            // Endpoints close before any service is disposed, so requests stop arriving first.
            StopListening();
            // Reverse start order: with Store started before the Engine that depends on it, Engine
            // is disposed first.
            for (var index = _started.Count - 1; index >= 0; index--)
            {
                var disposable = _started[index] as IDisposable;
                if (disposable == null)
                {
                    continue;
                }

                try
                {
                    disposable.Dispose();
                    _logger.Info("Stopped {0}.", _started[index].GetType().FullName);
                }
                catch (Exception exception)
                {
                    // A failing Dispose is logged and the remaining services are still stopped.
                    _logger.ErrorException(exception, "Failed to stop {0}.", _started[index].GetType().FullName);
                }
            }

            // Clearing the list means a later Stop disposes nothing twice.
            _started.Clear();
        }

        /// <summary>
        /// Stops serving the status and the contracts; the services keep running.
        /// </summary>
        public void StopListening()
        {
            foreach (var host in _hosts)
            {
                try
                {
                    host.Close();
                }
                catch (Exception exception)
                {
                    _logger.WarnException(exception, "Failed to close the endpoint '{0}'.", host.BaseAddresses.FirstOrDefault());
                    // If Close throws, Abort tears the host down at once so the list can still be
                    // cleared.
                    host.Abort();
                }
            }

            _hosts.Clear();
        }

        public void Dispose()
        {
            // A host that was already stopped is not stopped again; only the token source is
            // released.
            if (!_shutdown.IsCancellationRequested)
            {
                Stop();
            }

            _shutdown.Dispose();
        }

        /// <summary>
        /// The path of a contract below api/core/: its name less a leading 'I' and a trailing
        /// 'Service' or 'Management', in lower case (ICoreCallbackService gives corecallback).
        /// </summary>
        public static string GetContractPath(Type contract)
        {
            var attribute = (ServiceContractAttribute)Attribute.GetCustomAttribute(contract, typeof(ServiceContractAttribute));
            // A Name set on ServiceContractAttribute takes precedence over the type name.
            var name = attribute != null && !string.IsNullOrEmpty(attribute.Name) ? attribute.Name : contract.Name;
            // The 'I' is dropped only when an upper-case letter follows, so 'Index' stays as it
            // is.
            if (name.Length > 1 && name[0] == 'I' && char.IsUpper(name[1]))
            {
                name = name.Substring(1);
            }

            // Both suffixes are tried in turn: 'IFooManagementService' gives 'FooManagement' and
            // then 'Foo'. The length check keeps a bare suffix, so 'IService' gives 'service'.
            foreach (var suffix in new[] { "Service", "Management" })
            {
                if (name.Length > suffix.Length && name.EndsWith(suffix, StringComparison.Ordinal))
                {
                    name = name.Substring(0, name.Length - suffix.Length);
                }
            }

            return name.ToLowerInvariant();
        }

        /// <summary>
        /// Orders the services so that each comes after those its DependsOnService attributes name;
        /// a dependency on a type that no service given implements is ignored.
        /// </summary>
        public static IList<Type> OrderByDependencies(IList<Type> services)
        {
            var ordered = new List<Type>();
            var visiting = new HashSet<Type>();
            foreach (var service in services)
            {
                // Each service is visited in the given order, so services without dependencies
                // keep their relative order.
                Visit(service, services, ordered, visiting);
            }

            return ordered;
        }

        private static void Visit(Type service, IList<Type> services, List<Type> ordered, HashSet<Type> visiting)
        {
            // Already placed: a service named by several others is still added only once.
            if (ordered.Contains(service))
            {
                return;
            }

            // A service still on the current path means a cycle: if A depends on B and B on A,
            // visiting A then B reaches A again and throws.
            if (!visiting.Add(service))
            {
                throw new InvalidOperationException("The services' dependencies form a cycle through " + service.FullName + ".");
            }

            foreach (DependsOnServiceAttribute attribute in service.GetCustomAttributes(typeof(DependsOnServiceAttribute), true))
            {
                // IsAssignableFrom lets the attribute name an interface or base type, so every
                // given service of that type comes first; the service itself is skipped so that
                // implementing the named type does not make it depend on itself.
                foreach (var dependency in services.Where(x => x != service && attribute.ServiceType.IsAssignableFrom(x)))
                {
                    Visit(dependency, services, ordered, visiting);
                }
            }

            visiting.Remove(service);
            // Added after all its dependencies, so given [A, B] where A depends on B, the result
            // is [B, A].
            ordered.Add(service);
        }

        /// <summary>
        /// Called with each service the host creates, before it is initialized (the Core fills its marked dependencies here).
        /// </summary>
        public Action<object> ServiceCreated { get; set; }

        private void StartService(Type serviceType)
        {
            try
            {
                var instance = _container.Resolve(serviceType);
                if (ServiceCreated != null)
                {
                    // ServiceCreated runs before Initialize, so whatever it fills in is already
                    // there when the service initializes.
                    ServiceCreated(instance);
                }

                var service = instance as IService;
                if (service != null)
                {
                    // An instance that is not IService counts as started without any Initialize
                    // call.
                    service.Initialize();
                }

                // Reached only without an exception, so a service that failed is never disposed by
                // Stop.
                _started.Add(instance);
                _logger.Info("Started {0}.", serviceType.FullName);
            }
            catch (Exception exception)
            {
                // A TargetInvocationException is replaced by its inner exception, so the recorded
                // failure is the underlying one.
                var failure = exception is TargetInvocationException && exception.InnerException != null ? exception.InnerException : exception;
                // The indexer overwrites any earlier failure recorded for the same type.
                _failed[serviceType.FullName] = failure;
                _logger.ErrorException(failure, "Failed to start {0}.", serviceType.FullName);
            }
        }

        private void OpenHost(Type contract, object instance, string path)
        {
            var address = new Uri(ServiceBaseUri, path);
            // Giving the host a ready-made instance requires InstanceContextMode.Single;
            // ConcurrencyMode.Multiple lets concurrent requests reach that one instance together.
            var host = new WebServiceHost(instance, address);
            var behavior = host.Description.Behaviors.Find<ServiceBehaviorAttribute>();
            behavior.InstanceContextMode = InstanceContextMode.Single;
            behavior.ConcurrencyMode = ConcurrencyMode.Multiple;
            // Faults returned to callers include the exception details.
            host.Description.Behaviors.Find<ServiceDebugBehavior>().IncludeExceptionDetailInFaults = true;
            // The empty relative address makes the endpoint listen at the host's own address.
            host.AddServiceEndpoint(contract, new WebHttpBinding(), string.Empty);
            host.Open();
            // Added only after Open succeeds, so StopListening closes only hosts that actually
            // opened.
            _hosts.Add(host);
            _logger.Info("Serving {0} at {1}.", contract.FullName, address);
        }
    }
}
