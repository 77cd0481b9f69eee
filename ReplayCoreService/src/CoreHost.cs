/*
 * Builds the Core's service host. It makes the data folder, points logging at its logs/Core.log,
 * creates a container and makes it the current one, and registers configuration, localization,
 * white-labeling and certificate services. CoreServices then adds the rest, and every service the
 * host creates is initialized by the dependency injector.
 */
using System;
using System.IO;
using Replay.Common.Ioc;
using Replay.Common.WhiteLabeling;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Localization;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Certificates;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Contracts.Hosting;
using Replay.ServiceHost.Implementation.Certificates;
using Replay.ServiceHost.Implementation.Configuration;
using Replay.ServiceHost.Implementation.Hosting;

namespace Replay.Core.Service
{
    /// <summary>
    /// The Core as one whole: its container, the shared runtime and every service of the Core in the build.
    /// </summary>
    public static class CoreHost
    {
        public static ServiceHost.Implementation.Hosting.ServiceHost Create(ServiceHostConfiguration configuration)
        {
            // The data folder comes first, since the log file and the configuration folder both
            // lie under it.
            Directory.CreateDirectory(configuration.DataFolder);
            LoggerFactory.Instance.ConfigureLogFile(Path.Combine(configuration.DataFolder, "logs", "Core.log"));

            var container = new Container();
            // Set before any registration, so code that reaches the container through
            // Container.Current finds this one.
            Container.Current = container;
            var host = new ServiceHost.Implementation.Hosting.ServiceHost(configuration, container);

            container.RegisterInstance(typeof(IConfigurationService), new ConfigurationService(Path.Combine(configuration.DataFolder, "configuration")));
            container.RegisterType(typeof(IServicesConfigurationBackupContainerFactory), typeof(ServicesConfigurationBackupContainerFactory));
            container.RegisterType(typeof(ILocalizationService), typeof(LocalizationService));
            container.RegisterType(typeof(IWhiteLabelingService), typeof(WhiteLabelingService));
            container.RegisterType(typeof(ICertificateService), typeof(CertificateService));

            CoreServices.Register(host, container);
            // The injector is resolved again each time a service is created, after all
            // registrations are in place.
            host.ServiceCreated = service => container.Resolve<Replay.Core.Contracts.Utilities.IDependencyInjector>().InitializeObject(service);
            return host;
        }
    }
}
