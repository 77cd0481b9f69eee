/*
 * Connects the core to its agents: it checks whether an agent is already paired and with which
 * core, establishes new pairings, removes old ones and confirms the agent can still be reached
 * afterwards. A pairing check verifies the connection parameters and the connection itself, then
 * settles the status in order: this core's protected-agent list first, then the agent's own
 * pairing settings, then a search by host or IP among virtual machine agents. If the connection
 * fails in one of the handled ways, the check probes the agent service state instead. Establishing
 * a pairing sends the core's identity and certificate, restarts the agent's service host and polls
 * until it answers, then imports any certificate the agent returns. The agents provider's
 * collections and the certificate service's store are the state shared across these calls.
 */
#region

using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using Replay.Agent.Contracts;
using Replay.Agent.Contracts.Pairing;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Pairing;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Common.Implementation.Cluster.FailoverCluster;
using Replay.Common.Ioc;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Common.WhiteLabeling.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Clusters;
using Replay.Core.Contracts.HyperV.Agents;
using Replay.Core.Contracts.PushInstall;
using Replay.Core.Contracts.ReplayEngine;
using Replay.Core.Contracts.Settings;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Implementation.PushInstall;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Certificates;
using Replay.ServiceHost.Contracts.Services;

#endregion

namespace Replay.Core.Implementation.Agents
{
    /// <summary>
    /// Instances hold only readonly injected services and a static logger, so calls keep no state
    /// of their own between them.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
        Justification = "It's normal class")]
    public class AgentsConnectionHelper : IAgentsConnectionHelperInternal
    {
        #region Private fields

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private readonly IAgentClientFactory _agentClientFactory;
        private readonly IAgentsMetadataHelper _metadataHelper;
        private readonly IAgentsProvider _agentsProvider;
        private readonly IAgentServiceStateSelector _agentServiceStateSelector;
        private readonly ICertificateService _certificateService;
        private readonly IWindowsFailoverClusterHelperFactory _failoverFailoverClusterHelperFactory;
        /// <summary>
        /// Resolved from the container on first use, which happens in VerifyConnectionParameters;
        /// only the resolve delegate is kept, not the container.
        /// </summary>
        private readonly Lazy<IReplayEngineService> _replayEngineService;
        private readonly ICoreSettingsService _coreSettingsService;
        private readonly ICoreMetadataService _coreMetadataService;
        private readonly IWhiteLabelingService _whiteLabelingService;
        /// <summary>
        /// Milliseconds slept between connectivity attempts, and also the divisor that turns the
        /// configured timeout into an attempt count: a 60 s timeout gives 60000 / 2000 = 30
        /// attempts.
        /// </summary>
        private const int ReconnectionAttemptsInterval = 2000;

        #endregion

        #region C-tor

        public AgentsConnectionHelper(
            IAgentClientFactory agentClientFactory,
            IAgentsProvider agentsProvider,
            IAgentServiceStateSelector agentServiceStateSelector,
            ICertificateService certificateService,
            IWindowsFailoverClusterHelperFactory failoverFailoverClusterHelperFactory,
            IAgentsMetadataHelper metadataHelper,
            ICoreSettingsService coreSettingsService,
            IContainer container,
            ICoreMetadataService coreMetadataService,
            IWhiteLabelingService whiteLabelingService)
        {
            _agentClientFactory = agentClientFactory;
            _agentsProvider = agentsProvider;
            _agentServiceStateSelector = agentServiceStateSelector;
            _certificateService = certificateService;
            _failoverFailoverClusterHelperFactory = failoverFailoverClusterHelperFactory;
            _metadataHelper = metadataHelper;
            _coreSettingsService = coreSettingsService;
            _replayEngineService = new Lazy<IReplayEngineService>(container.Resolve<IReplayEngineService>);
            _coreMetadataService = coreMetadataService;
            _whiteLabelingService = whiteLabelingService;
        }

        #endregion

        #region Implementation of IAgentsConnectionHelper

        public AgentPairingCheckResult CheckAgentPairing(AgentDescriptor agentDescriptor,
            CancellationToken cancellationToken)
        {
            return CheckAgentPairingInternal(agentDescriptor, cancellationToken);
        }

        /// <summary>
        /// Uses the caller's client for every agent call instead of building one from the
        /// descriptor.
        /// </summary>
        public AgentPairingCheckResult CheckAgentPairing(AgentDescriptor agentDescriptor, IAgentClient agentClient,
            CancellationToken cancellationToken)
        {
            return CheckAgentPairingInternal(agentDescriptor, cancellationToken, agentClient);
        }

        /// <summary>
        /// The supplied summary metadata replaces the call that would fetch it from the agent; the
        /// rest of the check still goes to the agent.
        /// </summary>
        public AgentPairingCheckResult CheckAgentPairing(AgentDescriptor agentDescriptor,
            AgentSummaryMetadata agentSummaryMetadata, CancellationToken cancellationToken)
        {
            return CheckAgentPairingInternal(agentDescriptor, cancellationToken, null, agentSummaryMetadata);
        }

        /// <summary>
        /// A new client is built from the URI and credentials on each call and is not kept.
        /// </summary>
        public AgentPairingSettings GetAgentPairingSettings(Uri hostUri, AgentCredentials credentials)
        {
            var agentClient = _agentClientFactory.Create(hostUri, credentials);

            return agentClient.GetPairingSettings();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Designed in such way")]
        public AgentPairingResponse EstablishPairing(AgentDescriptor agentDescriptor, IAgentClient agentClient,
            CancellationToken cancellationToken, O3ECredentials credentials = null)
        {
            // The core's client certificate is sent both as a thumbprint and in serialized form
            // inside the pairing settings.
            var clientCertificate = _certificateService.GetClientCertificate();
            var agentPairingSettings = new AgentPairingSettings
            {
                AgentId = agentDescriptor.Id,
                CoreName = Environment.MachineName,
                CoreId = _coreMetadataService.GetCurrentBasic().Id,
                CoreClientCertificateThumbprint = _certificateService.GetClientCertificateThumbprint(),
                SerializedClientCertificate = _certificateService.SerializeCertificate(clientCertificate),
                O3ECredentials = credentials == null
                    ? null
                    : new CommonO3ECredentials
                    {
                        Host = credentials.Host,
                        Password = credentials.Password,
                        Port = credentials.OstPort,
                        User = credentials.User
                    }
            };

            try
            {
                if (agentDescriptor.AgentType != AgentType.EsxVirtualMachine)
                {
                    // otherwise we re-pair with the same host but which took by othe core
                    RemovePairing(agentClient);
                }

                _logger.Debug("Sending Pair request to agent '{0}'", agentDescriptor.HostUri);

                // The result carries the agent's id and, optionally, a serialized client
                // certificate that is imported further down.
                var pairingResult = agentClient.Pair(agentPairingSettings, cancellationToken);

                _logger.Debug("Received Pair response from agent '{0}'", agentDescriptor.HostUri);

                // ESX virtual machine and Nimble storage agents take the id the agent reports,
                // overwriting the caller's descriptor. They return at once with no restart, no
                // connectivity check and no certificate import, so the response thumbprint stays
                // null.
                if (agentDescriptor.AgentType == AgentType.EsxVirtualMachine ||
                    agentDescriptor.AgentType == AgentType.NimbleStorage)
                {
                    agentDescriptor.Id = pairingResult.AgentId;

                    return new AgentPairingResponse
                    {
                        AgentPairingResult = pairingResult
                    };
                }

                // The restart can fail while the connection drops, so its errors are ignored;
                // whether the agent really came back is judged only by the validation in the
                // finally block.
                try
                {
                    _logger.Debug("Restarting service host of agent '{0}'. This may throw an exception",
                        agentDescriptor.HostUri);
                    agentClient.RestartServiceHost();
                }
                catch
                {
                    // We don't care
                }
                finally
                {
                    // Runs whether or not the restart threw; if every attempt fails, its exception
                    // leaves through the outer catch as a pairing failure and the success message
                    // below is never logged.
                    ValidatePairedAgentConnectivity(agentDescriptor, cancellationToken);
                    _logger.Debug("Service host of agent '{0}' has been successfully restarted",
                        agentDescriptor.HostUri);
                }

                string addedClientCertificateThumbprint = null;

                // The certificate is imported only when the agent sent one. It is added to the
                // server and its thumbprint goes into the response; RemovePairing(IProtectedAgent)
                // later deletes certificates by an agent's stored thumbprint.
                if (!string.IsNullOrEmpty(pairingResult.SerializedClientCertificate))
                {
                    var certificateToAdd = _certificateService.DeserializeCertificate(pairingResult.SerializedClientCertificate);

                    _certificateService.AddClientCertificateToServer(certificateToAdd);

                    addedClientCertificateThumbprint = _certificateService.GetCertificateThumbprint(certificateToAdd);
                }

                return new AgentPairingResponse
                    {
                        AgentPairingResult = pairingResult,
                        AgentClientCertificateThumbprint = addedClientCertificateThumbprint
                    };
            }
            catch (Exception ex)
            {
                throw new AgentPairingFailedException(agentDescriptor.HostUri, ex);
            }
        }

        /// <summary>
        /// Returns false without any network call when the descriptor is null, is an ESX or Hyper-V
        /// virtual machine or SQL agent, or lacks a URI, user name or decrypted password. Only then
        /// does it ask a failover cluster helper, built for the host with those credentials,
        /// whether the host name is a cluster address.
        /// </summary>
        public bool IsClusterAddressAgent(AgentDescriptor agentDescriptor)
        {
            if (agentDescriptor == null ||
                agentDescriptor.AgentType == AgentType.EsxVirtualMachine ||
                agentDescriptor.AgentType == AgentType.HyperVVirtualMachine ||
                agentDescriptor.AgentType == AgentType.Sql ||
                agentDescriptor.HostUri == null ||
                agentDescriptor.Credentials == null ||
                string.IsNullOrEmpty(agentDescriptor.Credentials.UserName) ||
                string.IsNullOrEmpty(agentDescriptor.Credentials.PasswordDecrypted))
            {
                return false;
            }

            var clusterHelper = _failoverFailoverClusterHelperFactory.Create(agentDescriptor.HostUri.Host,
                agentDescriptor.Credentials.UserName, agentDescriptor.Credentials.PasswordDecrypted, false);

            return clusterHelper.IsClusterAddress(agentDescriptor.HostUri.Host);
        }

        /// <summary>
        /// Removes the pairing on both ends: the agent side is best effort and only tried when a
        /// client is available, and the local certificate is removed whenever a thumbprint is
        /// stored.
        /// </summary>
        public void RemovePairing(IProtectedAgent protectedAgent)
        {
            var agentClient = protectedAgent.GetAgentClient();

            if (agentClient != null)
            {
                RemovePairing(agentClient);
            }

            if (!string.IsNullOrEmpty(protectedAgent.ClientCertificateThumbprint))
            {
                _certificateService.RemoveCertificateByThumbprint(protectedAgent.ClientCertificateThumbprint);
            }
        }

        /// <summary>
        /// Resolves the host name first, so an unknown host raises a localized
        /// AgentConnectionException wrapping the SocketException before any client is built; the
        /// resolved addresses themselves are not used.
        /// </summary>
        public Guid VerifyConnect(AgentDescriptor agentDescriptor, bool useNtlm, CancellationToken cancellationToken)
        {
            try
            {
                Dns.GetHostAddresses(agentDescriptor.HostUri.Host);
            }
            catch (System.Net.Sockets.SocketException socketException)
            {
                _logger.WarnException(socketException, "Can not resolve hostname {0}. Probably there is some dns issue",
                    agentDescriptor.HostUri.Host);
                throw new AgentConnectionException(
                    SafeFormatter.Format(AgentsLocalization.Culture, AgentsLocalization.CanNotResolveAgentHostName,
                        agentDescriptor.HostUri.Host), socketException);
            }

            var agentClient = _agentClientFactory.Create(agentDescriptor);

            // Returns the Guid the agent reports; useNtlm is passed straight through.
            return agentClient.VerifyConnectWithOptionalAuthentication(useNtlm, cancellationToken);
        }

        /// <summary>
        /// Polls the agent until it answers or the attempts run out. A 5 s timeout gives 5000 /
        /// 2000 = 2 attempts with one 2 s sleep between them; anything below 2 s gives 0, which
        /// Math.Max raises to 1. Math.Abs keeps a negative setting from giving a negative count.
        /// </summary>
        private void ValidatePairedAgentConnectivity(AgentDescriptor agentDescriptor, CancellationToken cancellationToken)
        {
            var maxConnectivityRetries = Math.Max(1,
                (int)Math.Abs(_coreSettingsService.ReadConfiguration().
                    ProtectedMachineConnectVerificationTimeout.TotalMilliseconds) / ReconnectionAttemptsInterval);

            // The check uses a copy of the descriptor without credentials, so it does not rely on
            // the user credentials given for pairing.
            var agentClient = _agentClientFactory.Create(agentDescriptor.CloneWithoutCredentials());

            var retries = 0;

            while (true)
            {
                try
                {
                    // Counted before the call, so the comparison below sees the number of attempts
                    // made so far, including this one.
                    retries++;

                    agentClient.VerifyConnect(cancellationToken);

                    break;
                }
                catch (Exception ex)
                {
                    _logger.TraceException(ex, "Agent connectivity validation has failed");
                    if (retries == maxConnectivityRetries)
                    {
                        // On the last attempt the original exception is rethrown unchanged;
                        // earlier failures are only traced.
                        throw;
                    }
                }

                // wait a bit pairing changes will apply
                Thread.Sleep(ReconnectionAttemptsInterval);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Builds the pairing check result. Unauthorized responses become an
        /// AgentConnectionException, the three other handled client errors become a result holding
        /// only the service state, and other exceptions propagate as they are. The elapsed time is
        /// logged even when the check throws.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "it's ok")]
        private AgentPairingCheckResult CheckAgentPairingInternal(AgentDescriptor agentDescriptor,
            CancellationToken cancellationToken, IAgentClient agentClient = null,
            AgentSummaryMetadata agentSummaryMetadata = null)
        {
            var watch = new Stopwatch();

            watch.Start();

            try
            {
                // Rejects blank credentials and the core's own engine port before any network
                // call.
                VerifyConnectionParameters(agentDescriptor);

                var result = new AgentPairingCheckResult();

                agentClient = agentClient ?? _agentClientFactory.Create(agentDescriptor);

                // The id returned here is the key for the protected-agent lookup below; the true
                // argument is the same flag VerifyConnect receives as useNtlm.
                Guid agentId = agentClient.VerifyConnectWithOptionalAuthentication(true, cancellationToken);

                result.AgentSummaryMetadata = agentSummaryMetadata ?? _metadataHelper.GetSummaryMetadata(agentDescriptor, agentClient, cancellationToken);

                // An ESX virtual machine already present among the replicated agents is refused.
                // The lookup uses the id from the summary metadata, not the one returned by the
                // connection check.
                if (agentDescriptor.AgentType == AgentType.EsxVirtualMachine &&
                    _agentsProvider.ReplicatedAgents.ContainsKey(result.AgentSummaryMetadata.AgentId))
                {
                    throw new ArgumentException(SafeFormatter.Format(CultureInfo.InvariantCulture,
                        AgentsLocalization.TheEsxVirtualMachineAgentIsAlreadyReplicated));
                }

                IProtectedAgent foundProtectedAgent;
                var machineInfoId = Guid.Empty;

                // The agent is already known to this core. If its stored type differs from the
                // requested one, HandleAgentAlreadyProtectedError throws for SMB or Hyper-V server
                // machines; otherwise the status becomes PairedLocally. A matching type gives
                // PairedRemotely.
                if (_agentsProvider.ProtectedAgents.TryGetValue(agentId, out foundProtectedAgent))
                {
                    result.AgentType = foundProtectedAgent.AgentType;

                    if (agentDescriptor.AgentType != foundProtectedAgent.AgentType)
                    {
                        HandleAgentAlreadyProtectedError(agentDescriptor.HostName, foundProtectedAgent);

                        result.AgentPairingStatus = AgentPairingStatus.PairedLocally;
                    }
                    else
                    {
                        result.AgentPairingStatus = AgentPairingStatus.PairedRemotely;
                    }
                }
                else
                {
                    // Not protected here, so the agent's own pairing settings decide. The core id
                    // is compared first, then the core name, and only when both are empty does the
                    // search among virtual machine agents run.
                    var pairingSettings = agentClient.GetPairingSettings();

                    result.AgentType = AgentType.Unknown;

                    // Pairing settings were not loaded, this can happen in case where agent was upgraded by previous
                    // versions of user's core.
                    if (pairingSettings.CoreId != Guid.Empty)
                    {
                        // A non-empty CoreId equal to this core's id gives PairedWithCurrentCore;
                        // any other non-empty id gives PairedWithOtherCore.
                        result.AgentPairingStatus = pairingSettings.CoreId == _coreMetadataService.GetCurrentBasic().Id
                            ? AgentPairingStatus.PairedWithCurrentCore
                            : AgentPairingStatus.PairedWithOtherCore;
                    }
                    else if (!string.IsNullOrEmpty(pairingSettings.CoreName))
                    {
                        // The name comparison ignores case, so a stored "CORE01" matches a machine
                        // named "core01".
                        result.AgentPairingStatus = string.Equals(pairingSettings.CoreName, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                            ? AgentPairingStatus.PairedWithCurrentCore
                            : AgentPairingStatus.PairedWithOtherCore;
                    }
                    else
                    {
                        // for pure esx and mixed cases
                        if (IsProtectedWithAgentOrAgentlessly(agentDescriptor, agentClient, ref machineInfoId))
                        {
                            // esx agent or agentless vm is already protected with mirror
                            result.AgentPairingStatus = AgentPairingStatus.PairedLocally;
                            // Only this branch sets the result's AgentId, using the id found by
                            // the virtual machine search; the other branches leave it at its
                            // default.
                            result.AgentId = machineInfoId;
                        }
                        else
                        {
                            result.AgentPairingStatus = AgentPairingStatus.Unpaired;
                        }
                    }
                }

                // Cluster membership is only worked out when metadata is missing or reports
                // Windows; for other systems ClusterMembershipType keeps its default.
                if (result.AgentSummaryMetadata == null ||
                    result.AgentSummaryMetadata.OSVersion.IsWindows())
                {
                    // In case of Esx or Vm server we don't need this info
                    if (IsClusterAddressAgent(agentDescriptor))
                    {
                        // A cluster address takes precedence over node membership; working this
                        // out may query the failover cluster through IsClusterAddressAgent.
                        result.ClusterMembershipType = ClusterMembershipType.ClusterAddressAgent;
                    }
                    else
                    {
                        // The agent counts as a cluster node only when its summary metadata
                        // carries cluster metadata.
                        var isCluster = result.AgentSummaryMetadata != null &&
                                        result.AgentSummaryMetadata.ClusterMetadata != null;

                        result.ClusterMembershipType = isCluster
                            ? ClusterMembershipType.ClusterNode
                            : ClusterMembershipType.None;
                    }
                }

                return result;
            }
            catch (WCFClientBase.HttpUnauthorizedRequestException ex)
            {
                _logger.DebugException(ex, "Authentication failed.");
                // Authentication failures are not sent to the service-state probe; they always
                // surface as an error naming the agent's display name.
                throw new AgentConnectionException(
                    SafeFormatter.Format(AgentsLocalization.Culture,
                        AgentsLocalization.CannotConnectToAgentUnauthorized, agentDescriptor.DisplayName), ex);
            }
            catch (InvalidOperationException ex)
            {
                // These three error types are turned into a result rather than an exception,
                // provided the service-state probe in HandleConnectionError succeeds.
                return HandleConnectionError(agentDescriptor, ex);
            }
            catch (WCFClientBase.InvalidResponseException ex)
            {
                return HandleConnectionError(agentDescriptor, ex);
            }
            catch (WCFClientBase.ClientServerErrorException ex)
            {
                return HandleConnectionError(agentDescriptor, ex);
            }
            finally
            {
                watch.Stop();
                _logger.Trace("Check agent ({0}) pairing took: {1}", agentDescriptor.HostName, watch.Elapsed);
            }
        }

        /// <summary>
        /// Throws an ArgumentException when the found agent is flagged as an SMB machine or a
        /// Hyper-V server, and returns normally otherwise. The SMB flag is checked first, so an
        /// agent with both flags gets the SMB message.
        /// </summary>
        private void HandleAgentAlreadyProtectedError(string requestedAgentHostName, IProtectedAgent foundAgent)
        {
            if (foundAgent.MachineFlags.HasFlag(MachineFlags.IsSmbMachine))
            {
                // Stays empty when no Hyper-V virtual machine has volumes on this server, or when
                // the parent server or its cluster is not found; the message is then formatted
                // with an empty name.
                var esxDisplayName = string.Empty;
                // The first Hyper-V virtual machine agent with volumes on this server leads to the
                // host or cluster named in the message.
                var virtualMachineAgent =
                    _agentsProvider.HyperVVirtualMachineAgents.Values.FirstOrDefault(
                        agent => agent.HasVolumesLocatedOnRemoteServer(foundAgent.Id));

                if (virtualMachineAgent != null)
                {
                    IHyperVServerAgent esxAgent;
                    if (_agentsProvider.HyperVServerAgents.TryGetValue(virtualMachineAgent.ParentAgentId, out esxAgent))
                    {
                        // A standalone Hyper-V host gives its own display name, while a cluster
                        // node gives the display name of its parent cluster.
                        if (!esxAgent.MachineFlags.HasFlag(MachineFlags.HyperVClusterNode))
                        {
                            esxDisplayName = esxAgent.DisplayName;
                        }
                        else
                        {
                            IHyperVClusterAgent clusterAgent;
                            if (_agentsProvider.HyperVClusterAgents.TryGetValue(esxAgent.ParentClusterId, out clusterAgent))
                            {
                                esxDisplayName = clusterAgent.DisplayName;
                            }
                        }
                    }
                }

                // The message takes the requested host name, the white-labeled core product name
                // and the host or cluster display name, in that order.
                throw new ArgumentException(SafeFormatter.Format(CultureInfo.InvariantCulture, AgentsLocalization.AgentIsAlreadyProtectedAsSmbServer, requestedAgentHostName, _whiteLabelingService.WhiteLabelingInfo.CoreProductName, esxDisplayName));
            }

            if (foundAgent.MachineFlags.HasFlag(MachineFlags.HyperVServer))
            {
                IHyperVClusterAgent clusterAgent;

                // A Hyper-V server whose parent cluster is known gets the cluster message;
                // otherwise it gets the standalone server message.
                if (_agentsProvider.HyperVClusterAgents.TryGetValue(foundAgent.ParentClusterId, out clusterAgent))
                {
                    throw new ArgumentException(SafeFormatter.Format(CultureInfo.InvariantCulture, AgentsLocalization.AgentIsAlreadyProtectedAsHyperVCluster, requestedAgentHostName, clusterAgent.DisplayName));
                }
                else
                {
                    throw new ArgumentException(SafeFormatter.Format(CultureInfo.InvariantCulture, AgentsLocalization.AgentIsAlreadyProtectedAsHyperVServer, requestedAgentHostName));
                }
            }
        }

        /// <summary>
        /// An ESX virtual machine client is matched against protected virtual agents by its IP; any
        /// other client is matched by host against the ESX virtual machine agents. With no match,
        /// IsProtectedWithAgent sets the id to Guid.Empty, while IsProtectedAgentlessly leaves it
        /// unchanged.
        /// </summary>
        private bool IsProtectedWithAgentOrAgentlessly(AgentDescriptor agentDescriptor, IAgentClient agentClient, ref Guid protectedAgentId)
        {
            var esxClient = agentClient as IEsxVirtualMachineAgentClient;

            if (esxClient != null)
            {
                return IsProtectedWithAgent(esxClient, out protectedAgentId);
            }

            return IsProtectedAgentlessly(agentDescriptor, ref protectedAgentId);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Should not fail here. It may cause inability of any protection")]
        private bool IsProtectedAgentlessly(AgentDescriptor agentDescriptor, ref Guid protectedAgentId)
        {
            // The first agent whose IP string equals the descriptor's host wins. The comparison is
            // exact, so a host given as a name never matches an IP.
            foreach (var esxAgent in _agentsProvider.EsxVirtualMachineAgents.Values)
            {
                try
                {
                    // Reading Ip can throw, which is why each agent gets its own try block.
                    if (esxAgent.Ip == agentDescriptor.HostUri.Host)
                    {
                        protectedAgentId = esxAgent.Id;
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // An offline host or a web error is logged at debug level and any other error
                    // at error level; in both cases the loop goes on to the next agent.
                    if (ex is AgentIsOfflineException || ex is System.Net.WebException)
                    {
                        // Compute resource is offline. Skip this agent
                        _logger.Debug("Cannot get IP of {0}. Esx(i) host is offline", esxAgent.DisplayName);
                        continue;
                    }

                    _logger.ErrorException(ex, "Cannot get IP of {0}.", esxAgent.DisplayName);
                }
            }

            return false;
        }

        private bool IsProtectedWithAgent(IEsxVirtualMachineAgentClient agentClient, out Guid protectedAgentId)
        {
            // FirstOrDefault on Guid yields Guid.Empty when no virtual protected agent has a host
            // equal to the client's IP, and that becomes the false return.
            protectedAgentId = _agentsProvider.ProtectedAgents.Values.Where(agent => agent.IsVirtual && agentClient.Ip == agent.Descriptor.HostUri.Host)
                   .Select(agent => agent.Id).FirstOrDefault();

            return protectedAgentId != Guid.Empty;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Ignore all exceptions")]
        private static void RemovePairing(IAgentClient agentClient)
        {
            try
            {
                agentClient.RemovePairing();
            }
            catch (Exception ex)
            {
                _logger.WarnException(ex, "Error attempting to remove pairing with Agent");
            }
        }

        /// <summary>
        /// The machine info sent to the selector holds only the host name, credentials and SSH
        /// port.
        /// </summary>
        private State GetAgentServiceState(string hostName, BaseCredentials credentials, uint sshPort)
        {
            var state = _agentServiceStateSelector.SelectAgentServiceState(new MachineInfo
            {
                HostName = hostName,
                Credentials = credentials,
                SshPort = sshPort
            });
            return state;
        }

        /// <summary>
        /// Called after a connection error. If the service-state probe succeeds, the result carries
        /// only ServiceState and every other field keeps its default.
        /// </summary>
        private AgentPairingCheckResult HandleConnectionError(AgentDescriptor agentDescriptor, Exception e)
        {
            _logger.DebugException(e, "Failed to connect to agent {0}.", agentDescriptor.HostUri);

            try
            {
                return new AgentPairingCheckResult
                {
                    ServiceState = GetAgentServiceState(
                        agentDescriptor.HostUri.Host,
                        agentDescriptor.Credentials,
                        agentDescriptor.SshPort)
                };
            }
            catch (Exception ex)
            {
                _logger.DebugException(ex, "Failed to get agent service state at {0}.", agentDescriptor.HostUri);

                if (ex is AgentConnectionException)
                {
                    // An AgentConnectionException from the probe is rethrown unchanged instead of
                    // being wrapped.
                    throw;
                }

                var displayMessage = agentDescriptor.AgentType == AgentType.HyperVCluster
                    ? AgentsLocalization.CannotConnectToCluster
                    : AgentsLocalization.CannotConnectToMachine;

                // Other probe failures become a cluster or machine message chosen by agent type,
                // with both the original connection error and the probe error kept in an
                // AggregateException.
                throw new AgentConnectionException(displayMessage, new AggregateException(e, ex));
            }
        }

        /// <summary>
        /// The blank check is skipped when credentials are null or UseCoreServiceCredentials is
        /// set; otherwise a user name or password that is empty or whitespace-only is rejected.
        /// </summary>
        private void VerifyConnectionParameters(AgentDescriptor agentDescriptor)
        {
            var credentials = agentDescriptor.Credentials;

            if (credentials != null &&
                !credentials.UseCoreServiceCredentials &&
                (string.IsNullOrWhiteSpace(credentials.UserName) || string.IsNullOrWhiteSpace(credentials.PasswordDecrypted)))
            {
                //Pairing is impossible with blank username or password.
                //If we allow this will cause a lot of pain and freeze due to agent service
                //api not error-free on GetSessionInfo call.
                throw new ArgumentException(SafeFormatter.Format(AgentsLocalization.Culture,
                    AgentsLocalization.BlankUserNameOrPasswordError));
            }

            // Check if the user is trying to pair the core machine. This should be forbidden
            if (_replayEngineService.Value.PortNumber == agentDescriptor.HostUri.Port)
            {
                // Only the port is compared, so any descriptor whose port equals the engine's port
                // is refused, whatever its host; the first such comparison also resolves the lazy
                // engine service.
                throw new ArgumentException(SafeFormatter.Format(AgentsLocalization.Culture,
                    AgentsLocalization.CannotUseCurrentPortNumber, agentDescriptor.DisplayName));
            }
        }

        #endregion
    }
}
