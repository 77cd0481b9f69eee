/*
 * Hands out server connections from a pool created in the constructor and lazily builds one shared
 * virtual disk library under a lock. Both GetEsxServer overloads and GetEsxServerSummary pass
 * host, port, user name and decrypted password to the pool. IsEsxServerAccessible probes a pooled
 * connection with a service-content query and turns any exception into false. Each applied
 * configuration copies its connection lifetime into the pool. Dispose disposes the pool first,
 * then disposes and clears the library under the same lock.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Replay.Common.Contracts.Virtualization.ESXi;
using Replay.Common.Contracts.Virtualization.VddkApi;
using Replay.Common.Implementation.Virtualization.VSphereApi;
using Replay.Common.VddkApi.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.VSphere;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Services;
using VimApi;

namespace Replay.Core.Implementation.VSphere
{
    /// <summary>
    /// The Core's connections to ESXi servers and vCenters: one pooled, connected server per host, port and login,
    /// kept open while in use and for <see cref="VSphereConfiguration.ConnectionLifetime"/> after; and the virtual disk
    /// library that the Core reads and writes virtual machines' disks with.
    /// </summary>
    public class VSphereService : ConfigurableService<VSphereConfiguration>, IVSphereService
    {
        /// <summary>
        /// Name of the service's settings in the configuration.
        /// </summary>
        public const string ConfigurationSettingName = "VSphere";

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Guards both the lazy creation and the disposal of the library field.
        /// </summary>
        private readonly object _vddkApiGate = new object();
        private readonly IVddkApiFactory _vddkApiFactory;
        private readonly EsxServersPool _esxServersPool;
        /// <summary>
        /// Null until VddkApi is first read, and null again after Dispose.
        /// </summary>
        private IVddkApi _vddkApi;

        public VSphereService(IConfigurationService configurationService, IEsxServerFactory esxServerFactory, IVddkApiFactory vddkApiFactory)
            : base(configurationService, ConfigurationSettingName)
        {
            _vddkApiFactory = vddkApiFactory;
            _esxServersPool = new EsxServersPool(esxServerFactory);
        }

        public IVddkApi VddkApi
        {
            get
            {
                // Created on first use: the library is only loaded once a disk is opened.
                lock (_vddkApiGate)
                {
                    // The factory runs only while the field is null, so every caller shares one
                    // instance. If Create throws, the field stays null and the next read tries
                    // again.
                    return _vddkApi ?? (_vddkApi = _vddkApiFactory.Create());
                }
            }
        }

        public override void Initialize()
        {
            base.Initialize();
            _logger.Info("vSphere service started: connections to ESXi servers and vCenters are kept for {0}", _esxServersPool.ConnectionLifetime);
        }

        /// <summary>
        /// A descriptor without credentials passes null for both user name and password.
        /// </summary>
        public IEsxServer GetEsxServer(AgentDescriptor agentDescriptor)
        {
            if (agentDescriptor == null)
            {
                throw new ArgumentNullException(nameof(agentDescriptor));
            }

            var hostUri = agentDescriptor.HostUri;
            var credentials = agentDescriptor.Credentials;
            return GetEsxServer(
                hostUri.Host,
                hostUri.Port,
                credentials == null ? null : credentials.UserName,
                credentials == null ? null : credentials.PasswordDecrypted);
        }

        public IEsxServer GetEsxServer(string host, int port, string userName, string password)
        {
            return _esxServersPool.Get(host, port, userName, password);
        }

        /// <summary>
        /// A null server is ignored.
        /// </summary>
        public void RemoveCachedEsxServer(IEsxServer esxServer)
        {
            if (esxServer == null)
            {
                return;
            }

            _logger.Debug("Removing the connection to '{0}:{1}' from the pool", esxServer.Server, esxServer.Port);
            _esxServersPool.Remove(esxServer);
        }

        /// <summary>
        /// Returns false when the pooled object is not an IEsxServerInternal, is not connected, or
        /// any step throws. A failure is only logged at debug level; this method does not remove
        /// the connection from the pool.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Any failure means the server is not accessible")]
        public bool IsEsxServerAccessible(AgentDescriptor agentDescriptor)
        {
            try
            {
                var esxServer = GetEsxServer(agentDescriptor) as IEsxServerInternal;
                if (esxServer == null || !esxServer.IsConnected)
                {
                    return false;
                }

                // A cheap call that fails when the session has expired or the server went away.
                esxServer.Query(service => service.RetrieveServiceContent(new ManagedObjectReference { type = "ServiceInstance", Value = "ServiceInstance" }));
                return true;
            }
            catch (Exception e)
            {
                _logger.DebugException(e, "ESX server of agent '{0}' is not accessible", agentDescriptor.DisplayName);
                return false;
            }
        }

        public EsxServerSummary GetEsxServerSummary(EsxServerSummaryRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            var credentials = request.Credentials;
            var esxServer = GetEsxServer(
                request.Host,
                request.Port,
                credentials == null ? null : credentials.UserName,
                credentials == null ? null : credentials.PasswordDecrypted);
            return esxServer.GetSummary();
        }

        /// <summary>
        /// Reads the configuration on every call and turns a null PreferredTransport into an empty
        /// string.
        /// </summary>
        public string GetPreferredTransport(Guid agentId)
        {
            return ReadConfiguration().PreferredTransport ?? string.Empty;
        }

        protected override void ApplyConfiguration(VSphereConfiguration oldConfiguration, VSphereConfiguration newConfiguration)
        {
            base.ApplyConfiguration(oldConfiguration, newConfiguration);
            // The pool's lifetime follows each new configuration, after the base class has applied
            // it.
            _esxServersPool.ConnectionLifetime = newConfiguration.ConnectionLifetime;
        }

        /// <summary>
        /// The pool is disposed before the library.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _esxServersPool.Dispose();
                lock (_vddkApiGate)
                {
                    if (_vddkApi != null)
                    {
                        _vddkApi.Dispose();
                        _vddkApi = null;
                    }
                }
            }

            base.Dispose(disposing);
        }
    }
}
