/*
 * Backs up and restores the configuration of every backupable service found in the container, in
 * an order worked out from restore-after attributes and agents-service dependencies. A backup has
 * each service save into its own part of one backup container, stamps the product version and a
 * UTC time on it, commits it at the first location and copies it to any further locations. A
 * restore stops the web server, restores each service in the same order with a per-service
 * fallback to a default configuration, and then either restarts the whole process or
 * re-initializes services in place. Every write of a repository configuration starts a new backup
 * into that repository's data paths, once Initialize has run. Each outcome is reported through
 * generated events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Replay.Common.Contracts;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.CoreConfigurationBackupRestore;
using Replay.Core.Contracts.Diagnostics;
using Replay.Core.Contracts.Events;
using Replay.Core.Contracts.Events.EventDefinitions.CoreService;
using Replay.Core.Contracts.O3E;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Validation;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.Configuring;
using Replay.Localization.Base.Contracts;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Hosting;
using Replay.ServiceHost.Contracts.Services;
using Replay.ServiceHost.Implementation.Configuration;
using Replay.ServiceHost.Implementation.Services;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Common.Contracts.Diagnostics;
using Replay.Core.Implementation.Repositories;
using Replay.Logging;
using Replay.Core.Implementation.Installations;
using Replay.Core.Contracts.NightlyJobs;

namespace Replay.Core.Implementation.CoreConfigurationBackupRestore
{
    /// <summary>
    /// Entry point for configuration backup and restore; runs the work on background tasks and
    /// reports success, failure, skips and progress as events rather than returning results.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It's ok")]
    public class CoreBackupRestoreService : ConfigurableService<CoreBackupRestoreConfiguration>, ICoreBackupRestoreService
    {
        /// <summary>
        /// One logger shared by all instances, used for the debug trace of each service step and
        /// for logged failures.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Name under which the base class looks up this service's own configuration section.
        /// </summary>
        public const string ServiceConfigurationName = "CoreBackupRestoreService";

        /// <summary>
        /// File name that is checked inside a configuration folder by CoreConfigurationExists and
        /// ValidateCoreConfigurationLocation; the static constructor also hands it to the backup
        /// container type.
        /// </summary>
        private const string ConfigurationBackupFileName = "AppRecovery\u200BCore\u200BConfiguratio\u200BnBackup.xml";

        /// <summary>
        /// Used to find implementations by contract and resolve them by name, both when ordering
        /// backupable services and when reaching the web server and repository service.
        /// </summary>
        private readonly IContainer _container;
        /// <summary>
        /// Creates a new backup container for a backup and opens an existing one for a version
        /// check or a restore.
        /// </summary>
        private readonly IServicesConfigurationBackupContainerFactory _servicesConfigurationBackupContainerFactory;
        /// <summary>
        /// Supplies the product version that is written into a backup and compared against on
        /// validation.
        /// </summary>
        private readonly IMetadataCacheServiceAdapter _metadataCacheService;
        private readonly IRepositoriesProvider _repositoriesProvider;
        /// <summary>
        /// Raises RepositoryConfigurationWritten, which triggers an automatic backup once
        /// Initialize has subscribed to it.
        /// </summary>
        private readonly IDvmRepositoryConfigurationReaderWriter _repositoryConfigurationReaderWriter;
        /// <summary>
        /// Receives every skipped, failed, succeeded and progress event that this service emits.
        /// </summary>
        private readonly IEventGenerator _eventGenerator;
        private readonly ICoreConfigurationValidationFactory _coreConfigurationValidationFactory;
        private readonly IDiagnosticsService _diagnosticsService;

        /// <summary>
        /// Runs once before the first instance is built, so any backup container created later
        /// already uses this file name.
        /// </summary>
        static CoreBackupRestoreService()
        {
            // The backup writes the file that CoreConfigurationExists, ValidateCoreConfigurationLocation and the
            // appliance's restore look for.
            ServicesConfigurationBackupContainer.BackupFileName = ConfigurationBackupFileName;
        }

        /// <summary>
        /// Passes the service name and true to the base configurable service, then stores every
        /// dependency as given without checking it.
        /// </summary>
        public CoreBackupRestoreService(
            IConfigurationService configurationService,
            IContainer container,
            IServicesConfigurationBackupContainerFactory servicesConfigurationBackupContainerFactory,
            IMetadataCacheServiceAdapter metadataCacheService,
            IRepositoriesProvider repositoriesProvider,
            IDvmRepositoryConfigurationReaderWriter repositoryConfigurationReaderWriter,
            IEventGenerator eventGenerator,
            ICoreConfigurationValidationFactory coreConfigurationValidationFactory,
            IDiagnosticsService diagnosticsService)
            : base(configurationService, ServiceConfigurationName, true)
        {
            _container = container;
            _servicesConfigurationBackupContainerFactory = servicesConfigurationBackupContainerFactory;
            _metadataCacheService = metadataCacheService;
            _repositoriesProvider = repositoriesProvider;
            _repositoryConfigurationReaderWriter = repositoryConfigurationReaderWriter;
            _eventGenerator = eventGenerator;
            _coreConfigurationValidationFactory = coreConfigurationValidationFactory;
            _diagnosticsService = diagnosticsService;
        }

        /// <summary>
        /// Lets derived classes reach the repositories provider that the repository write handler
        /// also uses.
        /// </summary>
        protected IRepositoriesProvider RepositoriesProvider
        {
            get
            {
                return _repositoriesProvider;
            }
        }

        /// <summary>
        /// Subscribes only after base initialization, so automatic backups start from this point;
        /// without the call no repository write ever triggers a backup.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            _repositoryConfigurationReaderWriter.RepositoryConfigurationWritten += RepositoryConfigurationWrittenEventHandler;
        }

        /// <summary>
        /// Builds a validator for the given location and runs it; any problem surfaces as whatever
        /// the validator throws, because nothing is returned.
        /// </summary>
        public void ValidateBackupPath(ConfigurationBackupLocation configurationBackupLocation)
        {
            var validator = this._coreConfigurationValidationFactory.CreateConfigurationBackupPathValidator(configurationBackupLocation);
            validator.Validate();
        }

        /// <summary>
        /// Returns at once; the backup runs on a thread-pool task, and the returned task is the one
        /// wrapped by IgnoreExceptions, not the raw task.
        /// </summary>
        public Task StartBackupServicesData(params ConfigurationBackupLocation[] configurationBackupLocations)
        {
            Task task = Task.Factory.StartNew(() => DoBackupServicesData(configurationBackupLocations));
            return task.IgnoreExceptions();
        }

        /// <summary>
        /// Restores, then asks the diagnostics service to restart the service process, so services
        /// come back up with the restored settings instead of being re-initialized in place.
        /// </summary>
        public Task StartRestoreServicesDataWithRestart(Core.Contracts.CoreConfigurationBackupRestore.CoreRestoreSettings coreRestoreSettings)
        {
            // The restart call runs only if DoRestoreServicesData returns normally; an exception
            // thrown there ends the task before the restart.
            return Task.Factory.StartNew(() =>
                {
                    DoRestoreServicesData(coreRestoreSettings);
                    this._diagnosticsService.RestartService();
                }).IgnoreExceptions();
        }

        /// <summary>
        /// Restores and then re-initializes services inside the running process, which also
        /// restarts web server listening that the restore stopped.
        /// </summary>
        public Task StartRestoreServicesData(Core.Contracts.CoreConfigurationBackupRestore.CoreRestoreSettings coreRestoreSettings)
        {
            return Task.Factory.StartNew(() =>
                {
                    DoRestoreServicesData(coreRestoreSettings);
                    ReinitializeServices();
                }).IgnoreExceptions();
        }

        /// <summary>
        /// Throws DirectoryNotFoundException for a missing folder first, then FileNotFoundException
        /// with the full file path when the folder lacks the backup file.
        /// </summary>
        public void ValidateCoreConfigurationLocation(string coreConfigurationLocation)
        {
            if (!Directory.Exists(coreConfigurationLocation))
            {
                throw new DirectoryNotFoundException(SafeFormatter.Format(CultureInfo.CurrentCulture, CoreConfigurationBackupRestoreLocalization.DirectoryNotFound, coreConfigurationLocation));
            }
            string coreConfigurationPath = Path.Combine(coreConfigurationLocation, ConfigurationBackupFileName);
            if (!File.Exists(coreConfigurationPath))
            {
                throw new FileNotFoundException(SafeFormatter.Format(CultureInfo.CurrentCulture, CoreConfigurationBackupRestoreLocalization.FileNotFound, coreConfigurationPath));
            }
        }

        /// <summary>
        /// Opens the backup at the given folder and requires its stored version to match the
        /// running product version exactly.
        /// </summary>
        public void ValidateCoreConfigurationVersion(string coreConfigurationLocation)
        {
            using (var container = _servicesConfigurationBackupContainerFactory.Open(new ConfigurationBackupLocation { Path = coreConfigurationLocation }))
            {
                // A null container means the location holds no readable backup, which is reported
                // as an invalid configuration.
                if (container == null)
                {
                    throw new InvalidConfigurationException(SafeFormatter.Format(CultureInfo.CurrentCulture, CoreConfigurationBackupRestoreLocalization.InvalidBackupConfiguration));
                }

                string backupVersion = container.BackupVersion;
                // Null when the cached metadata has no version; since a backup version must be
                // non-null to get past the next check, a null product version always ends in a
                // mismatch.
                string productVersion = this._metadataCacheService.GetCached().Version?.ToString();

                if (backupVersion == null)
                {
                    throw new InvalidConfigurationException(SafeFormatter.Format(CultureInfo.CurrentCulture, CoreConfigurationBackupRestoreLocalization.BackupConfigurationNotHaveVersion));
                }

                if (!backupVersion.Equals(productVersion))
                {
                    throw new ReplayException(SafeFormatter.Format(CultureInfo.CurrentCulture, CoreConfigurationBackupRestoreLocalization.BackupVersionMismatch, backupVersion, productVersion));
                }
            }
        }

        /// <summary>
        /// Checks only that the backup file is present in the folder; unlike
        /// ValidateCoreConfigurationLocation it never throws and does not check the folder first.
        /// </summary>
        public bool CoreConfigurationExists(string path)
        {
            string file = Path.Combine(path, ConfigurationBackupFileName);
            return File.Exists(file);
        }

        /// <summary>
        /// No settings of this service's own configuration are applied when that configuration
        /// changes.
        /// </summary>
        protected override void ApplyConfiguration(CoreBackupRestoreConfiguration oldConfiguration, CoreBackupRestoreConfiguration newConfiguration)
        {
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        /// <summary>
        /// Resolves every IBackupableService and orders them so that each one comes after the
        /// services it depends on; backup and restore both use this order.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need it")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "IBackupableService", Justification = "This is interface name")]
        private IList<IBackupableService> GetAllBackupableServices()
        {
            // Implementation names, not instances; this list doubles as the set of services still
            // waiting to be placed in the ordering loop below.
            List<string> services = _container.FindAllImplementationsOf(typeof(IBackupableService)).ToList();
            var servicesDependencies = new Dictionary<string, List<string>>();

            var agentsServicesType = typeof (IAgentsService);
            // First throws if no IAgentsService implementation is registered, so the whole
            // ordering fails in that case.
            var agentsServiceName = _container.FindAllImplementationsOf(agentsServicesType).First();

            //Find which services need to be restored before other services
            foreach (var serviceType in services)
            {
                // Every name gets an entry, even if it resolves to null below, so the ordering
                // loop can always find a key for it.
                servicesDependencies.Add(serviceType, new List<string>());

                // Resolved here only to inspect the concrete type; a resolve failure here is not
                // caught, unlike the second resolve in the loop below.
                var service = _container.Resolve<IBackupableService>(serviceType);

                if (service == null)
                {
                    continue;
                }

                // Services derived from either agents base class must come after the agents
                // service, because they hang off its agents.
                if (
                    CheckClassHierarchy(service.GetType(), typeof (AgentsConfigurableServiceBase<,>))
                    ||
                    CheckClassHierarchy(service.GetType(), typeof (AgentsOnlyConfigurableService<>))
                    )
                {
                    if (!servicesDependencies[serviceType].Contains(agentsServiceName))
                    {
                        servicesDependencies[serviceType].Add(agentsServiceName);
                    }
                }

                // Only attributes declared directly on the concrete type are read, since inherit
                // is false.
                IEnumerable<RestoreAfterAttribute> restoreAfterAttributes = service.GetType().GetCustomAttributes(typeof (RestoreAfterAttribute), false).Cast<RestoreAfterAttribute>();

                foreach (RestoreAfterAttribute restoreAfterAttribute in restoreAfterAttributes)
                {
                    Type serviceToBeRestoredAfter = restoreAfterAttribute.Service;
                    // Takes the first implementation registered for the named contract; First
                    // throws if there is none.
                    string serviceName = _container.FindAllImplementationsOf(serviceToBeRestoredAfter).First();

                    if (!servicesDependencies[serviceType].Contains(serviceName))
                    {
                        servicesDependencies[serviceType].Add(serviceName);
                    }
                }
            }

            var backuppableServices = new List<IBackupableService>();

            // Each pass places one service, chosen among those not yet placed, so the loop runs
            // once per discovered name.
            while (services.Count > 0)
            {
                // OrderBy on a bool puts false first, so a service none of whose dependencies are
                // still waiting is picked before one that has a waiting dependency. Example: A
                // carries RestoreAfter(B) and B has none; with both waiting, A maps to true and B
                // to false, so B is placed first and A next. If every waiting service still has a
                // waiting dependency, as in a cycle, the first of them is taken anyway so the loop
                // still ends.
                KeyValuePair<string, List<string>> nextService = servicesDependencies
                    .Where(x => services.Contains(x.Key))
                    .OrderBy(x => x.Value.Intersect(services).Any())
                    .First();

                string serviceType = nextService.Key;

                // Removing the name before resolving means a service that fails to resolve is
                // dropped from the result instead of being retried forever.
                services.Remove(serviceType);

                IBackupableService service;
                try
                {
                    service = _container.Resolve<IBackupableService>(serviceType);
                }
                catch (Exception e)
                {
                    // Logged and skipped, so one broken registration leaves that service out of
                    // the backup or restore while the others still go ahead.
                    _logger.ErrorException(e, "Failed to resolve IBackupableService implementation '{0}'", serviceType);
                    continue;
                }

                backuppableServices.Add(service);
            }

            return backuppableServices;
        }

        /// <summary>
        /// Walks up the base classes of typeToCheck, stopping before Object, and matches either the
        /// exact type or a constructed form of the same generic definition.
        /// </summary>
        private static bool CheckClassHierarchy(Type typeToCheck, Type desiredType)
        {
            for (Type currentType = typeToCheck; currentType != null && currentType != typeof (Object); currentType = currentType.BaseType)
            {
                if (currentType == desiredType)
                {
                    return true;
                }

                // Lets an open generic such as AgentsOnlyConfigurableService<> match a base class
                // like AgentsOnlyConfigurableService<X>, because both have the same generic type
                // definition. Only the base class chain is checked, never interfaces.
                if (currentType.IsGenericType && desiredType.IsGenericType)
                {
                    if (currentType.GetGenericTypeDefinition() == desiredType.GetGenericTypeDefinition())
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Saves every service into one container created at the first location, commits it, then
        /// copies the committed result to each further location in turn.
        /// </summary>
        private void DoBackupServicesData(params ConfigurationBackupLocation[] configurationBackupLocations)
        {
            // With no location at all nothing is written; a skipped event is raised instead, for
            // example when a repository write leaves no data paths to back up to.
            if (!configurationBackupLocations.Any())
            {
                var info = new CoreConfigurationBackupEventDetailsInfo(null, CoreConfigurationBackupRestoreLocalization.CoreConfigurationBackupTargetNotSpecified);
                _eventGenerator.GenerateEvent<CoreConfigurationBackupSkippedEvent, CoreConfigurationBackupEventDetailsInfo>(info);
                return;
            }

            IList<IBackupableService> services = this.GetAllBackupableServices();

            using (var servicesConfigurationBackupContainer = _servicesConfigurationBackupContainerFactory.Create(configurationBackupLocations.First()))
            {
                foreach (var service in services)
                {
                    string serviceName = service.GetType().FullName;
                    try
                    {
                        _logger.Debug("Backing up configuration of service '{0}'", serviceName);
                        // Each service writes into its own sub-container, committed before the
                        // next service runs.
                        using (var serviceConfigurationContainer = servicesConfigurationBackupContainer.GetContainerForService(service.GetType()))
                        {
                            service.SaveConfiguration(serviceConfigurationContainer);
                            serviceConfigurationContainer.Commit();
                        }
                        _logger.Debug("Successfully written configuration of service '{0}'", serviceName);
                    }
                    catch (Exception e)
                    {
                        // The event lists all target paths joined by commas, even though only the
                        // first location was being written at this point.
                        var info = new CoreConfigurationBackupEventDetailsInfo(string.Join(", ", configurationBackupLocations.Select(l => l.Path)), e.Message);
                        _eventGenerator.GenerateEvent<CoreConfigurationBackupFailedEvent, CoreConfigurationBackupEventDetailsInfo>(info);

                        _logger.ErrorException(e, "Failed to write configuration of service '{0}'. Backup file will not be saved.", serviceName);
                        // Rethrown, so a single failing service ends the whole backup and no later
                        // service, metadata or copy step runs.
                        throw;
                    }
                }

                try
                {
                    // Version and timestamp are set after all services have saved, just before the
                    // container's own Commit.
                    this.WriteBackupMetadata(servicesConfigurationBackupContainer);
                    servicesConfigurationBackupContainer.Commit();
                    _logger.Debug("Successfully written configuration of services to '{0}'", configurationBackupLocations.First().Path);
                }
                catch (Exception e)
                {
                    var info = new CoreConfigurationBackupEventDetailsInfo(string.Join(", ", configurationBackupLocations.Select(l => l.Path)), e.Message);
                    _eventGenerator.GenerateEvent<CoreConfigurationBackupFailedEvent, CoreConfigurationBackupEventDetailsInfo>(info);

                    _logger.ErrorException(e, "Failed to write configuration of services to '{0}'", configurationBackupLocations.First().Path);
                    var errorMessage = string.Format(CoreConfigurationBackupRestoreLocalization.Culture, CoreConfigurationBackupRestoreLocalization.FailedToWriteConfigurationOfServices,
                        configurationBackupLocations.First().Path);
                    // Wrapped in a ReplayException with a localized message naming the first
                    // location, with the original exception kept as the inner exception.
                    throw new ReplayException(errorMessage, e);
                }

                // Starts at index 1 because index 0 is the location the container was created at;
                // a failed copy raises a failed event and stops the remaining copies.
                for (int i = 1; i < configurationBackupLocations.Length; i++)
                {
                    var configurationBackupLocation = configurationBackupLocations[i];
                    try
                    {
                        servicesConfigurationBackupContainer.WriteTo(configurationBackupLocation);
                    }
                    catch (Exception e)
                    {
                        var info = new CoreConfigurationBackupEventDetailsInfo(string.Join(", ", configurationBackupLocations.Select(l => l.Path)), e.Message);
                        _eventGenerator.GenerateEvent<CoreConfigurationBackupFailedEvent, CoreConfigurationBackupEventDetailsInfo>(info);

                        _logger.ErrorException(e, "Failed to write configuration of services to '{0}'", configurationBackupLocation.Path);
                        throw;
                    }
                    _logger.Debug("Successfully written configuration of services to '{0}'", configurationBackupLocation.Path);
                }
            }

            // Reached only when every service, the commit and every copy have succeeded.
            var succeededInfo = new CoreConfigurationBackupEventDetailsInfo(string.Join(", ", configurationBackupLocations.Select(l => l.Path)));
            _eventGenerator.GenerateEvent<CoreConfigurationBackupSucceededEvent, CoreConfigurationBackupEventDetailsInfo>(succeededInfo);
        }

        /// <summary>
        /// Brings services back to working order after an in-process restore: manual
        /// initialization, repository maintenance, agent clients, then the web server.
        /// </summary>
        private void ReinitializeServices()
        {
            IList<IBackupableService> services = this.GetAllBackupableServices();

            foreach (IBackupableService service in services)
            {
                var baseService = service as BaseService;

                // A BaseService that does not implement IConfigurableService is initialized here
                // explicitly; configurable services are skipped.
                bool serviceNeedsManualInitialization = baseService != null && !(service is IConfigurableService);
                if (serviceNeedsManualInitialization)
                {
                    _logger.Debug("Service '{0}' is initializing explicitly", service.GetType().FullName);
                    baseService.Initialize();
                }
            }

            var repositoryService = this._container.Resolve<IDvmRepositoryService>();
            repositoryService.StartMaintainingRepositories();

            // Takes the first agents implementation among the ordered services; without one, agent
            // clients are not rebuilt and only a warning is logged.
            var agentsServiceImplementation = services.OfType<IAgentsServiceImplementation>().FirstOrDefault();
            if (agentsServiceImplementation == null)
            {
                _logger.Warn("Impossible to rebuild protected machines clients: cannot find the implementation of Agent Service");
            }
            else
            {
                agentsServiceImplementation.RebuildProtectedAgentsClients();
                // Forces a metadata cache update on every protected agent after the clients are
                // rebuilt.
                agentsServiceImplementation.AgentsProvider.ProtectedAgents.Values.ForEach(a => a.ForceMetadataCacheUpdate());
            }

            // Restarts listening on the web server that DoRestoreServicesData stopped; if no
            // implementation is registered the method logs a warning and ends.
            string webServerServiceName = _container.FindAllImplementationsOf(typeof(IWebServer)).FirstOrDefault();
            if (String.IsNullOrEmpty(webServerServiceName))
            {
                _logger.Warn("Impossible to start the web server: cannot find the implementation of the web server while performing configuration restore");
                return;
            }

            var webServerService = this._container.Resolve<IWebServer>(webServerServiceName);
            if (webServerService != null)
            {
                webServerService.StartListening();
            }
        }

        /// <summary>
        /// Stops the web server, restores each service in dependency order from the opened backup,
        /// and raises a progress event before each service and a final 100 percent event at the
        /// end.
        /// </summary>
        private void DoRestoreServicesData(Core.Contracts.CoreConfigurationBackupRestore.CoreRestoreSettings coreRestoreSettings)
        {
            IList<IBackupableService> services = this.GetAllBackupableServices();
            IServicesConfigurationBackupContainer servicesConfigurationBackupContainer = _servicesConfigurationBackupContainerFactory.Open(coreRestoreSettings.BackupLocation);
            // One extra step for stopping the web server. Example: with 3 services the total is 4,
            // and progress reads 25, 50 and 75 before each service, then 100 at the end; uint
            // division rounds down.
            uint totalServices = (uint)services.Count() + 1;  //Get All backupableServices + the webservice stopping
            uint step = 0;

            string webServerServiceName = _container.FindAllImplementationsOf(typeof(IWebServer)).FirstOrDefault();
            if (String.IsNullOrEmpty(webServerServiceName))
            {
                _logger.Warn("Impossible to stop web server: cannot find the implementation of the web server while performing configuration restore");
            }
            else
            {
                var webServerService = this._container.Resolve<IWebServer>(webServerServiceName);
                if (webServerService != null)
                {
                    // This first event passes the raw step value 0 rather than a percentage
                    // computed from it.
                    var coreConfigurationRestoreProgressEventDetailsInfo = new CoreConfigurationRestoreProgressEventDetailsInfo(webServerService.GetType().Name, step);
                    _eventGenerator.GenerateEvent<CoreConfigurationRestoreProgressEvent, CoreConfigurationRestoreProgressEventDetailsInfo>(coreConfigurationRestoreProgressEventDetailsInfo);
                    webServerService.StopListening();
                }
            }
            // Incremented even when no web server was found, so the services' percentages keep the
            // same spacing either way.
            step++;
            foreach (var service in services)
            {
                _logger.Debug("Restoring configuration of service '{0}'", service.GetType().FullName);
                var coreConfigurationRestoreProgressEventDetailsInfo = new CoreConfigurationRestoreProgressEventDetailsInfo(service.GetType().Name, 100 * step / totalServices);
                _eventGenerator.GenerateEvent<CoreConfigurationRestoreProgressEvent, CoreConfigurationRestoreProgressEventDetailsInfo>(coreConfigurationRestoreProgressEventDetailsInfo);

                // Each service reads only the sub-container stored for its own concrete type.
                using (IServicesConfigurationBackupContainer serviceBackupContainer = servicesConfigurationBackupContainer.GetContainerForService(service.GetType()))
                {
                    // Failures inside a service's restore are handled in
                    // RestoreConfigurationWithExceptionHandling; only an exception that escapes
                    // its fallback stops the remaining services.
                    this.RestoreConfigurationWithExceptionHandling(service, serviceBackupContainer, coreRestoreSettings.Configurations);
                }
                _logger.Debug("Successfully restored configuration of service '{0}'", service.GetType().FullName);
                step++;
            }
            // Null service name and 100 mark the end of the restore for event listeners.
            var lastCoreConfigurationRestoreProgressEventDetailsInfo = new CoreConfigurationRestoreProgressEventDetailsInfo(null, 100); //Last event to finish the restore process
            _eventGenerator.GenerateEvent<CoreConfigurationRestoreProgressEvent, CoreConfigurationRestoreProgressEventDetailsInfo>(lastCoreConfigurationRestoreProgressEventDetailsInfo);
        }

        /// <summary>
        /// Restores one service, picking the overload by service kind, and on failure raises an
        /// event and tries to restore a default configuration instead.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "That's correct")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "IConfigurableService", Justification = "Name is correct.")]
        private void RestoreConfigurationWithExceptionHandling(IBackupableService service, IServicesConfigurationBackupContainer container, RepositoryConfigurations configuration, bool isRetry = false)
        {
            try
            {
                // Repository services also receive the repository configurations chosen for this
                // restore, not only the container.
                if (service is IRepositoryService)
                {
                    var repositoryService = (IRepositoryService)service;
                    repositoryService.RestoreConfiguration(container, configuration);
                }
                else if (!configuration.HasO3EConfigurations && service is Core.Contracts.O3E.ServerManagement.IO3EServerService)
                {
                    _logger.Debug("Skipped configuration of service '{0}'", service.GetType().FullName);
                }
                else if (!configuration.HasO3EPhantomConfigurations && service is Core.Contracts.O3E.Phantom.ServerManagement.IO3EServerService)
                {
                    _logger.Debug("Skipped configuration of service '{0}'", service.GetType().FullName);
                }
                else
                {
                    service.RestoreConfiguration(container);
                }
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Failed to restore configuration for service: {0}, trying to restore default configuration.", service.GetType().Name);

                var info = new CoreServiceConfigurationRestoreFailedEventDetailsInfo(service.GetType().Name, e);
                _eventGenerator.GenerateEvent<CoreServiceConfigurationRestoreFailedEvent, CoreServiceConfigurationRestoreFailedEventDetailsInfo>(info);

                var configurableService = service as IConfigurableService;
                // Services without a configuration type cannot get a default, so after the failed
                // event they keep whatever state the failed restore left them in.
                if (configurableService == null || isRetry)
                {
                    _logger.Warn("Target service is not IConfigurableService, cannot create empty configuration and restore it.");
                    return;
                }

                if(service is INightlyJobsService)
                {
                    // Nightly jobs take null in place of a container as their fallback, without a
                    // default configuration being created.
                    service.RestoreConfiguration(null);
                    return;
                }

                // Builds a default configuration through the configuration type's parameterless
                // constructor.
                object newConfig = Activator.CreateInstance(configurableService.ConfigurationType);
                // The dynamic cast makes the WriteConfiguration overload be chosen at run time
                // from the actual configuration type, which the static type object cannot do. An
                // exception here or in the next restore is not caught and propagates to
                // DoRestoreServicesData.
                container.WriteConfiguration((dynamic)newConfig);
                service.RestoreConfiguration(container);
            }
        }

        private void WriteBackupMetadata(IServicesConfigurationBackupContainer servicesConfigurationBackupContainer)
        {
            // Written with the same ToString form that ValidateCoreConfigurationVersion compares
            // against; null when the cached metadata has no version.
            servicesConfigurationBackupContainer.BackupVersion = this._metadataCacheService.GetCached().Version?.ToString();
            servicesConfigurationBackupContainer.BackupTimestamp = DateTime.UtcNow;
        }

        /// <summary>
        /// Builds a backup target for every data path of each written repository that the provider
        /// knows about, and starts a backup there without waiting for it.
        /// </summary>
        private void RepositoryConfigurationWrittenEventHandler(object sender, RepositoryEventArgs configWrittenEventArgs)
        {
            var targetLocations = new List<ConfigurationBackupLocation>();
            foreach (var repositoryId in configWrittenEventArgs.RepositoryIds)
            {
                IDvmRepository dvmRepository;
                // Repository ids not found in the provider are skipped without an error.
                var parentExists = _repositoriesProvider.DvmRepositories.TryGetValue(repositoryId, out dvmRepository);

                if (parentExists)
                {
                    // OverwriteIfExists is set so a later write to the same repository replaces
                    // its earlier backup file.
                    targetLocations.AddRange(dvmRepository.GetRepositoryDataPaths()
                                                          .Select(repositoryPath => new ConfigurationBackupLocation
                                                                                        {
                                                                                            Path = repositoryPath.Path,
                                                                                            OverwriteIfExists = true
                                                                                        }));
                }
            }

            // The returned task is not awaited; when no target was found, the empty array leads to
            // the skipped event in DoBackupServicesData.
            this.StartBackupServicesData(targetLocations.ToArray());
        }
    }
}
