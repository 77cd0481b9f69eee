// Stand-in for the agent software's generated REST client library: the client of one agent's management services.
// Its settings are kept; every call of a management service fails as a call to an unreachable agent does.
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using WCFClientBase;

namespace Replay.Agent.Client
{
    /// <summary>
    /// Implements IAgentClient by keeping the connection settings in plain properties. Each service
    /// property is answered with a proxy made for that property's interface type. No per-service
    /// state is kept between reads.
    /// </summary>
    public class UnreachableAgentClient : IAgentClient
    {
        /// <summary>
        /// The Uri is stored as given. The timeout settings start as a new ClientTimeoutSettings
        /// and the certificate collection as a new empty collection. Credentials stays null, which
        /// is the same state that UseDefaultCredentials sets.
        /// </summary>
        public UnreachableAgentClient(Uri uri)
        {
            Uri = uri;
            TimeoutSettings = new ClientTimeoutSettings();
            ClientCertificates = new X509CertificateCollection();
        }

        public Uri Uri { get; private set; }

        public bool IncludeTimestampIntoRequest { get; set; }

        public ClientTimeoutSettings TimeoutSettings { get; set; }

        /// <summary>
        /// Callers cannot replace the collection object itself, but they can add certificates to
        /// it, because X509CertificateCollection is mutable.
        /// </summary>
        public X509CertificateCollection ClientCertificates { get; private set; }

        /// <summary>
        /// Null after construction and after UseDefaultCredentials. Only the two Use methods below
        /// change it.
        /// </summary>
        public NetworkCredential Credentials { get; private set; }

        /// <summary>
        /// Each getter builds a new proxy on every read, so two reads of the same property return
        /// different objects and nothing is cached.
        /// </summary>
        public IAgentMetadataManagement AgentMetadataManagement { get { return Service<IAgentMetadataManagement>(); } }
        public IAgentPairManagement AgentPairManagement { get { return Service<IAgentPairManagement>(); } }
        public IAgentServiceHostManagement AgentServiceHostManagement { get { return Service<IAgentServiceHostManagement>(); } }
        public ICloudTransferManagement CloudTransferManagement { get { return Service<ICloudTransferManagement>(); } }
        public IDiagnosticsManagement DiagnosticsManagement { get { return Service<IDiagnosticsManagement>(); } }
        public IDriverChangeLogsManagement DriverChangeLogsManagement { get { return Service<IDriverChangeLogsManagement>(); } }
        public IExchangeManagement ExchangeManagement { get { return Service<IExchangeManagement>(); } }
        public IExchangeServerManagement ExchangeServerManagement { get { return Service<IExchangeServerManagement>(); } }
        public IHyperVProtectionManagement HyperVProtectionManagement { get { return Service<IHyperVProtectionManagement>(); } }
        public IOracleManagement OracleManagement { get { return Service<IOracleManagement>(); } }
        public IPowerShellManagement PowerShellManagement { get { return Service<IPowerShellManagement>(); } }
        public IRollbackManagement RollbackManagement { get { return Service<IRollbackManagement>(); } }
        public IRrcRollbackManagement RrcRollbackManagement { get { return Service<IRrcRollbackManagement>(); } }
        public IServiceHostManagement ServiceHostManagement { get { return Service<IServiceHostManagement>(); } }
        public IShadowCopyManagement ShadowCopyManagement { get { return Service<IShadowCopyManagement>(); } }
        public ISqlManagement SqlManagement { get { return Service<ISqlManagement>(); } }
        public ITransferManagement TransferManagement { get { return Service<ITransferManagement>(); } }
        public ITransferManagementDirectToTarget TransferManagementDirectToTarget { get { return Service<ITransferManagementDirectToTarget>(); } }
        public IHyperVCloudTransferManagement HyperVCloudTransferManagement { get { return Service<IHyperVCloudTransferManagement>(); } }
        public IHyperVMachineMetadataManagement HyperVMachineMetadataManagement { get { return Service<IHyperVMachineMetadataManagement>(); } }
        public IHyperVManagement HyperVManagement { get { return Service<IHyperVManagement>(); } }
        public IHyperVPairManagement HyperVPairManagement { get { return Service<IHyperVPairManagement>(); } }
        public IHyperVRollbackManagement HyperVRollbackManagement { get { return Service<IHyperVRollbackManagement>(); } }
        public IHyperVServerMetadataManagement HyperVServerMetadataManagement { get { return Service<IHyperVServerMetadataManagement>(); } }
        public IHyperVTransferManagement HyperVTransferManagement { get { return Service<IHyperVTransferManagement>(); } }
        public IHyperVTransferManagementDirectToTarget HyperVTransferManagementDirectToTarget { get { return Service<IHyperVTransferManagementDirectToTarget>(); } }

        public void UseDefaultCredentials()
        {
            Credentials = null;
        }

        /// <summary>
        /// Stores the reference as given. Passing null leaves the client in the same state as
        /// UseDefaultCredentials.
        /// </summary>
        public void UseSpecificCredentials(NetworkCredential credentials)
        {
            Credentials = credentials;
        }

        /// <summary>
        /// Wraps the interface type and the current Uri in a new UnreachableAgentService and casts
        /// its transparent proxy to T. The Uri cannot change after construction because its setter
        /// is private. If the proxy does not implement T, the cast throws InvalidCastException.
        /// </summary>
        private T Service<T>()
            where T : class
        {
            return (T)new UnreachableAgentService(typeof(T), Uri).GetTransparentProxy();
        }
    }
}
