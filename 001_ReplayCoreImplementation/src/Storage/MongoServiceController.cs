using System;
using System.ServiceProcess;
using Replay.Core.Contracts.Storage;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Services;

namespace Replay.Core.Implementation.Storage
{
    /// <summary>
    /// Starts and stops the Core's own MongoDB service through the service manager of the system. Where the
    /// service is not installed, it is taken as not running and starting or stopping it does nothing.
    /// </summary>
    public class MongoServiceController : ConfigurableService<MongoServiceConfiguration>, IMongoServiceController
    {
        public const string ServiceConfigurationName = "MongoService";

        private static readonly TimeSpan OperationTimeout = TimeSpan.FromMinutes(2);
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IMongoNamingSupply _mongoNamingSupply;
        private readonly object _sync = new object();
        private bool _startedByUs;
        private bool _stopRequested;

        public MongoServiceController(IConfigurationService configurationService, IMongoNamingSupply mongoNamingSupply)
            : base(configurationService, ServiceConfigurationName, true)
        {
            _mongoNamingSupply = mongoNamingSupply;
        }

        public bool IsServiceRunning
        {
            get { return QueryStatus() == ServiceControllerStatus.Running; }
        }

        /// <summary>
        /// The service was started here, nobody asked it to stop, and it is stopped now.
        /// </summary>
        public bool HasCrashed
        {
            get
            {
                lock (_sync)
                {
                    return _startedByUs && !_stopRequested && QueryStatus() == ServiceControllerStatus.Stopped;
                }
            }
        }

        /// <summary>
        /// Starts the service when it is not running. With onlyInDemand (a start because a connection failed),
        /// a service that can't be started is only logged; otherwise that throws.
        /// </summary>
        public void StartService(bool waitForOperationComplete = true, bool onlyInDemand = false)
        {
            lock (_sync)
            {
                var serviceName = ReadConfiguration().ServiceName;
                try
                {
                    using (var controller = new ServiceController(serviceName))
                    {
                        if (controller.Status == ServiceControllerStatus.Running || controller.Status == ServiceControllerStatus.StartPending)
                        {
                            return;
                        }

                        _logger.Info("Starting the database service {0}", serviceName);
                        controller.Start();
                        _startedByUs = true;
                        _stopRequested = false;
                        if (waitForOperationComplete)
                        {
                            controller.WaitForStatus(ServiceControllerStatus.Running, OperationTimeout);
                        }
                    }
                }
                catch (Exception e)
                {
                    if (onlyInDemand)
                    {
                        _logger.WarnException(e, "The database service {0} can't be started", serviceName);
                        return;
                    }

                    throw new InvalidOperationException(string.Format("The database service {0} can't be started", serviceName), e);
                }
            }
        }

        public void StopService()
        {
            lock (_sync)
            {
                _stopRequested = true;
                var serviceName = ReadConfiguration().ServiceName;
                try
                {
                    using (var controller = new ServiceController(serviceName))
                    {
                        if (controller.Status == ServiceControllerStatus.Stopped || controller.Status == ServiceControllerStatus.StopPending)
                        {
                            return;
                        }

                        _logger.Info("Stopping the database service {0}", serviceName);
                        controller.Stop();
                        controller.WaitForStatus(ServiceControllerStatus.Stopped, OperationTimeout);
                    }
                }
                catch (Exception e)
                {
                    _logger.WarnException(e, "The database service {0} can't be stopped", serviceName);
                }
            }
        }

        protected override MongoServiceConfiguration CreateDefaultConfiguration()
        {
            return new MongoServiceConfiguration
            {
                ServiceName = _mongoNamingSupply.OwnedMongoDbServiceName,
                LocalPort = MongoServiceConfiguration.DefaultLocalPort
            };
        }

        /// <summary>
        /// The status of the service, or null where it is not installed or there is no service manager.
        /// </summary>
        private ServiceControllerStatus? QueryStatus()
        {
            try
            {
                using (var controller = new ServiceController(ReadConfiguration().ServiceName))
                {
                    return controller.Status;
                }
            }
            catch (Exception e)
            {
                _logger.Debug("The database service status can't be read: {0}", e.Message);
                return null;
            }
        }
    }
}
