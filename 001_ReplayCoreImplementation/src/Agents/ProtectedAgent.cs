/*
 * Represents one protected machine that the core reaches through an IAgentClient, and keeps that
 * machine's status in step with the outcome of each call. Remote calls for metadata, connection
 * checks and pairing run through AgentClientSend. On success it moves the agent back to Online. On
 * failure it maps the exception to Offline, OutOfDate or CredentialsError and rethrows. The
 * mutable state is _agentClient, _machineFlags and _deleted, plus the settings in
 * Configuration.ProtectionSettings. Repair, hypervisor association and version-change handling
 * rewrite those settings. Volume change tracking is switched off through the same client, either
 * for single volumes, for all volumes, or for volumes recently excluded from protection.
 */
using Microsoft.Http;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Replay.Agent.Contracts;
using Replay.Agent.Contracts.DriverChangeLogs;
using Replay.Agent.Contracts.Pairing;
using Replay.Common.Constants;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Pairing;
using Replay.Common.Contracts.Repositories;
using Replay.Common.Contracts.Transfer;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Clusters;
using Replay.Core.Contracts.Configuring;
using Replay.Core.Contracts.Events.EventDefinitions.Protection.Machines;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.Replication;
using Replay.Core.Contracts.Replication.Jobs;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Transfer;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Diagnostics;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Core.Implementation.Agents
{
    /// <summary>
    /// A protected machine reached through its own agent client; subclasses can build it without a
    /// client through the protected constructor and assign one later.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Appeared after migration to latest CA")]
    public class ProtectedAgent : Agent, IProtectedAgent
    {
        #region Static Methods and Members

        /// <summary>
        /// Default logger instance.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// "Minimal" version required to support Direct-to-Target.
        /// </summary>
        private static readonly Version MinimalDirectToTagetVersion = new Version(7, 0, 0, 0);

        /// <summary>
        /// IsSuitableForDirectToTargetTransfer accepts an agent reporting exactly this version,
        /// alongside versions strictly above MinimalDirectToTagetVersion.
        /// </summary>
        private static readonly Version DebugVersion = new Version(1, 0, 0, 0);

        #endregion

        #region Metadata locking

        /// <summary>
        /// Held while full metadata is fetched, so two full fetches never overlap. A summary fetch
        /// uses the other lock and can run alongside a full fetch.
        /// </summary>
        private readonly object _agentMetadata;
        private readonly object _agentSummaryMetadata;

        #endregion

        #region Contructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ProtectedAgent" /> class.
        /// </summary>
        /// <param name="agentId">The agent id.</param>
        /// <param name="agentClient">The agent client.</param>
        /// <param name="machineFlags">The machine flags.</param>
        public ProtectedAgent(Guid agentId, IAgentClient agentClient, MachineFlags machineFlags)
            : base(agentId)
        {
            // Both lock objects are created before anything else, so the lock statements in
            // GetMetadata and GetSummaryMetadata never see null.
            _agentMetadata = new object();
            _agentSummaryMetadata = new object();

            // Is null when the protected constructor is used, and stays so until SetAgentClient,
            // ReloadAgentClientHost or Repair assigns a client.
            _agentClient = agentClient;
            _machineFlags = machineFlags;
        }

        /// <summary>
        /// An agent without a client of its own (reached through other agents, e.g. a Hyper-V cluster).
        /// </summary>
        protected ProtectedAgent(Guid agentId)
            : this(agentId, null, default(MachineFlags))
        {
        }

        #endregion

        #region External Dependencies

        /// <summary>
        /// The constructors do not set these properties, so each must be assigned before a member
        /// that uses it runs.
        /// </summary>
        [ExternalDependency]
        public Replay.ServiceHost.Contracts.Certificates.ICertificateService CertificateService { get; set; }

        [ExternalDependency]
        public IAgentClientFactory AgentClientFactory { get; set; }

        [ExternalDependency]
        public IAgentsProvider AgentsProvider { get; set; }

        [ExternalDependency]
        public IAgentsMetadataHelper MetadataHelper { get; set; }

        [ExternalDependency]
        public IAgentsValidationHelperInternal AgentsValidationHelper { get; set; }

        #endregion

        /// <summary>
        /// SynchronizeCoreNameOnAgent checks this value and only proceeds for ProtectedAgent or
        /// VcdVm; a subclass returning another type skips name syncing.
        /// </summary>
        public override AgentType AgentType
        {
            get { return AgentType.ProtectedAgent; }
        }

        #region Fields

        /// <summary>
        /// Local copy of the machine flags. Repair, AssociateWithHypervisor and
        /// DissociateFromHypervisor write the same value into ProtectionSettings.MachineFlags.
        /// </summary>
        private MachineFlags _machineFlags;

        private IAgentClient _agentClient;

        /// <summary>
        /// Set by Delete. OnMetadataObtainedSuccessfully then passes false as the second argument
        /// to SetAgentStatus when it restores Online.
        /// </summary>
        private bool _deleted;

        #endregion

        #region Implementation of IAgent

        /// <summary>
        /// Gets the hardware flags.
        /// </summary>
        /// <value>The hardware flags.</value>
        public override MachineFlags MachineFlags
        {
            get { return _machineFlags; }
        }

        /// <summary>
        /// Gets the parent agent id.
        /// </summary>
        public override Guid ParentAgentId
        {
            // Read from settings on every call. It becomes Guid.Empty after
            // DissociateFromHypervisor.
            get { return Configuration.ProtectionSettings.Get().ParentAgentId; }
        }

        /// <summary>
        ///     Agent is possible clusterize if 1) it is Cluster and it has cluster
        ///     and 2) any other agent has the same cluster
        /// </summary>
        protected override bool IsPossibleConvertToClusterOrAgent
        {
            get
            {
                // Uses cached metadata and only then forces a live reachability check. A match
                // means another cluster agent whose cached metadata has a cluster with the same
                // name; other agents without metadata or without a cluster are ignored.
                AgentMetadata metadata = GetCachedMetadata(false);
                if (metadata != null && IsReachable() && metadata.IsCluster && metadata.ClusterMetadata.HasCluster)
                    return
                        AgentsProvider.ClusterAgents.Values.Select(x => x.GetCachedMetadata(false))
                            .Where(x => x != null && x.ClusterMetadata != null && x.ClusterMetadata.HasCluster)
                            .Any(x => x.ClusterMetadata.ClusterInfo.Name == metadata.ClusterMetadata.ClusterInfo.Name);
                return false;
            }
        }


        #endregion

        #region Public methods

        /// <summary>
        /// Virtual so a subclass can supply another client. The change-log helpers call this
        /// method, while most other members read _agentClient directly.
        /// </summary>
        public virtual IAgentClient GetAgentClient()
        {
            return _agentClient;
        }

        /// <summary>
        /// Get agent metadata. If connection to the agent failed
        /// </summary>
        public override AgentMetadata GetMetadata(CancellationToken cancellationToken)
        {
            // The fetch runs inside AgentClientSend, so success sets the status back to Online. If
            // VerifyAgentId finds a different id, its AgentIsOfflineException is caught by
            // AgentClientSend, which marks the agent Offline and rethrows. A null result skips
            // verification and is returned as is. The lock is held for the whole remote call.
            return AgentClientSend(
                () =>
                {
                    lock (_agentMetadata)
                    {
                        AgentMetadata metadata = MetadataHelper.GetMetadata(Descriptor, _agentClient, cancellationToken);
                        if (metadata != null)
                        {
                            VerifyAgentId(metadata.AgentId);
                        }
                        return metadata;
                    }
                });
        }

        /// <summary>
        /// Verifies the connect.
        /// </summary>
        public virtual void VerifyConnect(CancellationToken cancellationToken)
        {
            // The true result exists only to fit the Func<TResult> that AgentClientSend expects;
            // the call's value is its side effect on Status.
            AgentClientSend(
                () =>
                {
                    _agentClient.VerifyConnect(cancellationToken);
                    return true;
                });
        }

        /// <summary>
        /// Turns the cached connection exception into a ServerError, or returns null when there is
        /// no error. forceConnectionCheck is passed through to the metadata cache.
        /// </summary>
        private WCFClientBase.ServerError GetAgentConnectionError(bool forceConnectionCheck = false)
        {
            Exception exception = MetadataCacheService.GetAgentConnectionError(Id, forceConnectionCheck);
            return exception != null ? ExceptionBeautifier.CreateServerErrorForException(exception) : null;
        }

        /// <summary>
        /// Get agent summary metadata. 
        /// </summary>
        public override AgentSummaryMetadata GetSummaryMetadata(CancellationToken cancellationToken)
        {
            // Same flow as GetMetadata, including the id check and the status mapping, but uses
            // its own lock so it does not wait on a full metadata fetch.
            return AgentClientSend(
                () =>
                {
                    lock (_agentSummaryMetadata)
                    {
                        AgentSummaryMetadata summaryMetadata = MetadataHelper.GetSummaryMetadata(Descriptor, _agentClient, cancellationToken);
                        if (summaryMetadata != null)
                        {
                            VerifyAgentId(summaryMetadata.AgentId);
                        }
                        return summaryMetadata;
                    }
                });
        }

        /// <summary>
        /// Reloads the agent client host.
        /// </summary>
        /// <param name="agentClientFactory">The agent client factory.</param>
        public virtual void ReloadAgentClientHost(IAgentClientFactory agentClientFactory)
        {
            // The new client is built from the stored HostUri without credentials, using the
            // factory passed in rather than the AgentClientFactory property. A forced reachability
            // check then picks Online or Offline.
            _agentClient = agentClientFactory.Create(AgentProtectionSettings.HostUri);

            AgentStatus status = IsReachable() ? AgentStatus.Online : AgentStatus.Offline;
            SetAgentStatus(status, true);
        }

        public override AgentInfo GetInfo()
        {
            // Falls back to DateTime.MinValue when the agenda has no next snapshot for this agent.
            AgentInfo info = base.GetInfo();
            FillJobsInfo(info);
            info.NextSnapshot = AgentsSnapshotsAgendaProvider.NextSnapshotTime(Id) ?? DateTime.MinValue;
            info.IsPaused = Configuration.OfProtection.IsPaused;
            return info;
        }

        /// <summary>
        /// Same as GetInfo(), but the caller supplies the active jobs instead of having
        /// FillJobsInfo read BackgroundJobsProvider.ActiveJobs.
        /// </summary>
        public AgentInfo GetInfo(ICollection<IBackgroundJob> activeJobs)
        {
            AgentInfo info = base.GetInfo();
            FillJobsInfo(info, activeJobs);
            info.NextSnapshot = AgentsSnapshotsAgendaProvider.NextSnapshotTime(Id) ?? DateTime.MinValue;
            info.IsPaused = Configuration.OfProtection.IsPaused;
            return info;
        }

        public override AgentDetailsInfo GetDetails()
        {
            AgentDetailsInfo details = base.GetDetails();
            details.Info.NextSnapshot = AgentsSnapshotsAgendaProvider.NextSnapshotTime(Id) ?? DateTime.MinValue;
            // Uses the cached error without forcing a new connection check, unlike IsReachable.
            details.LastConnectionError = GetAgentConnectionError();

            return details;
        }

        public virtual bool IsReachable()
        {
            // Forces a fresh connection check, so each call may contact the agent.
            return GetAgentConnectionError(true) == null;
        }

        /// <summary>
        /// Gets the last agent connection error occured while trying to access it by the core.
        /// <para>If the connection error does not exist (i.e. agent is ONLINE), returns <value>null</value></para>
        /// </summary>
        /// <returns>The connection error.</returns>
        public Exception GetLastAgentConnectionError()
        {
            // Also forces a check, but returns the raw exception rather than the ServerError form
            // that GetAgentConnectionError builds.
            return MetadataCacheService.GetAgentConnectionError(Id, true);
        }

        /// <summary>
        /// Fetches full metadata from the agent and matches the volume by GuidName. An unknown
        /// volume does nothing. SingleOrDefault throws if two volumes share a GuidName. Errors from
        /// the disable step propagate, unlike the per-volume catching in
        /// DisableVolumesLoggingInternal.
        /// </summary>
        public void DisableVolumeLoggingAndDeleteChangeLogs(VolumeName volumeName, CancellationToken cancellationToken)
        {
            // Skip read-only volumes, as they cannot be logged
            Volume volume = GetMetadata(cancellationToken).Volumes.SingleOrDefault(v => v.Name.GuidName == volumeName.GuidName);
            // Read-only volumes are skipped, as the comment above explains.
            if (volume != null && volume.IsReadOnly == false)
            {
                DisableVolumeLoggingAndDeleteChangeLogsInternal(volumeName, cancellationToken);
            }
        }

        public virtual void DisableAllVolumesLogging(CancellationToken cancellationToken)
        {
            // Uses summary metadata and tries every listed volume, read-only ones included. A
            // failure on one volume is logged and the loop moves on.
            AgentSummaryMetadata summary = GetSummaryMetadata(cancellationToken);
            DisableVolumesLoggingInternal(summary.Volumes.Select(v => v.Name), cancellationToken);
        }

        public void ProcessMetadataCacheUpdate(CancellationToken cancellationToken)
        {
            // The excluded volumes are handled first, then the core name is synced. The sync
            // swallows its own errors. The first step swallows per-volume errors but lets
            // cancellation through, and in that case the sync is not reached.
            DisableVolumeLoggingForRecentlyExcludedVolumes(cancellationToken);
            SynchronizeCoreNameOnAgent(cancellationToken);
        }


        /// <summary>
        /// _deleted is set before the status change, so any later success in AgentClientSend
        /// restores Online with a false second argument.
        /// </summary>
        public override void Delete(bool deleteRecoveryPoints, bool keepTrackingChanges = false)
        {
            // Set status to Offline to completely avoid status update
            _deleted = true;
            SetAgentStatus(AgentStatus.Offline, false);

            // VBR-41068 - Don't try to measure progress for deletion since we don't know input data count.
            ExecuteDeleteAgentJob(deleteRecoveryPoints, keepTrackingChanges);
        }
        #region Repair

        /// <summary>
        /// Repairs the connection to the agent using a new agent descriptor.
        /// </summary>
        /// <param name="agentDescriptor">The agent descriptor.</param>
        public virtual void Repair(AgentDescriptor agentDescriptor)
        {
            // Gets the core's client certificate and opens a client on the new host URI with the
            // new credentials. It pairs with the agent, sending the core's identity and
            // certificate. It installs the certificate the agent returns, stores the new settings,
            // rebuilds _agentClient and sets the agent Online. Any failure, including one already
            // mapped to a status by AgentClientSend, is wrapped in an InvalidOperationException
            // formatted with Descriptor.HostUri.
            try
            {
                    X509Certificate2 clientCertificate = CertificateService.GetClientCertificate();
                    IAgentClient agentClient = AgentClientFactory.Create(agentDescriptor.HostUri, agentDescriptor.Credentials);

                    AgentPairingSettings agentPairingSettings = new AgentPairingSettings
                    {
                        AgentId = Id,
                        CoreName = Environment.MachineName,
                        CoreId = MetadataCacheService.GetCoreMetadata().CoreId,
                        CoreClientCertificateThumbprint = CertificateService.GetClientCertificateThumbprint(),
                        SerializedClientCertificate = CertificateService.SerializeCertificate(clientCertificate)
                    };

                    // Statuses set by AgentClientSend here apply to this agent, even though the
                    // call goes through the temporary pairing client.
                    AgentClientSend<AgentStatus>(
                        () =>
                        {
                            AgentPairingResult pairingResult = agentClient.Pair(agentPairingSettings, CancellationToken.None);
                            X509Certificate2 agentClientCertificate = CertificateService.DeserializeCertificate(pairingResult.SerializedClientCertificate);
                            CertificateService.AddClientCertificateToServer(agentClientCertificate);

                            // Credentials, default metadata credentials, host URI, the server
                            // certificate thumbprint from the pairing result, and the flags are
                            // all written in one settings change.
                            Configuration.ProtectionSettings.Change(
                                settings =>
                                {
                                    settings.Credentials = agentDescriptor.Credentials;
                                    settings.MetadataCredentials.DefaultCredentials = agentDescriptor.MetadataCredentials.DefaultCredentials;
                                    settings.HostUri = agentDescriptor.HostUri;
                                    settings.ServerCertificateThumbprint = pairingResult.ServerCertificateThumbprint;
                                    settings.MachineFlags = agentDescriptor.MachineFlags;
                                });

                            _machineFlags = agentDescriptor.MachineFlags;

                            // Built from AgentProtectionSettings.HostUri after the settings
                            // change, and without credentials, unlike the pairing client above.
                            _agentClient = AgentClientFactory.Create(AgentProtectionSettings.HostUri);

                            SetAgentStatus(AgentStatus.Online, true);
                            return Status;
                        });

            }
            catch (Exception exception)
            {
                throw new InvalidOperationException(SafeFormatter.Format(AgentsLocalization.Culture, AgentsLocalization.AgentPairingError, Descriptor.HostUri), exception);
            }
        }
        #endregion

        #region Associate Hypervisor

        /// <summary>
        /// Associates the agent with a hypervisor.
        /// </summary>
        /// <param name="hypervisorAgent"></param>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="AgentConversionException"></exception>
        public void AssociateWithHypervisor(IHypervisorAgent hypervisorAgent)
        {
            // The hypervisor kind must match the virtual machine type. A Hyper-V host needs a
            // HypervVm and adds HyperVVm; a VMware host needs a VmwareVm and adds VmwareVm. Both
            // set ParentAgentId to the hypervisor. For example, a VMware hypervisor with a
            // HypervVm agent throws AgentConversionException.
            if (hypervisorAgent == null) throw new ArgumentNullException("hypervisorAgent");

            if (!IsVirtual)
                throw new AgentConversionException(SafeFormatter.Format(AgentsLocalization.Culture, AgentsLocalization.AssociationErrorAgentIsNotVirtual, DisplayName, hypervisorAgent.DisplayName));

            // Assign virtualization flags to the virtual machine
            if (hypervisorAgent.MachineFlags.HasFlag(MachineFlags.HyperV) && VirtualMachineType == VirtualMachineType.HypervVm)
            {
                Configuration.ProtectionSettings.Change(
                    setting =>
                    {
                        // The field is updated inside the change delegate, so the field and the
                        // stored flags get the same combined value.
                        _machineFlags |= MachineFlags.HyperVVm;
                        setting.MachineFlags = _machineFlags;
                        setting.ParentAgentId = hypervisorAgent.Id;
                    });
            }
            else if (hypervisorAgent.MachineFlags.HasFlag(MachineFlags.Vmware) && VirtualMachineType == VirtualMachineType.VmwareVm)
            {
                Configuration.ProtectionSettings.Change(
                    setting =>
                    {
                        _machineFlags |= MachineFlags.VmwareVm;
                        setting.MachineFlags = _machineFlags;
                        setting.ParentAgentId = hypervisorAgent.Id;
                    });
            }
            else
            {
                throw new AgentConversionException(SafeFormatter.Format(AgentsLocalization.Culture, AgentsLocalization.AssociationErrorVirtualMachineTypeNotCompatible,
                    DisplayName, hypervisorAgent.DisplayName));
            }

            _logger.Debug("The agent '{0}' has been associated with the hypervisor agent '{1}'", DisplayName, hypervisorAgent.DisplayName);
        }

        /// <summary>
        /// Dissociates the agent from a hypervisor.
        /// </summary>
        public void DissociateFromHypervisor()
        {
            // Only a virtual machine that also carries the Agent flag can be dissociated. HyperVVm
            // is cleared if present, otherwise VmwareVm. If neither is set, the flags are written
            // back unchanged. ParentAgentId is always reset to Guid.Empty.
            if (!IsVirtual || !MachineFlags.HasFlag(MachineFlags.Agent))
                throw new AgentConversionException(SafeFormatter.Format(AgentsLocalization.Culture, AgentsLocalization.DissociateFromHypervisorError, DisplayName));

            Configuration.ProtectionSettings.Change(
                    setting =>
                    {
                        if (_machineFlags.HasFlag(MachineFlags.HyperVVm))
                        {
                            _machineFlags &= ~MachineFlags.HyperVVm;
                        }
                        else if (_machineFlags.HasFlag(MachineFlags.VmwareVm))
                        {
                            _machineFlags &= ~MachineFlags.VmwareVm;
                        }

                        setting.MachineFlags = _machineFlags;
                        setting.ParentAgentId = Guid.Empty;
                    });

            _logger.Debug("The agent '{0}' has been dissociated from the hypervisor", DisplayName);
        }
        #endregion

        #endregion

        #region Implementation of ProtectedMachine

        /// <summary>
        /// Replaces the client without touching Status, unlike ReloadAgentClientHost.
        /// </summary>
        protected void SetAgentClient(IAgentClient agentClient)
        {
            _agentClient = agentClient;
        }

        #endregion

        #region Helpers

        protected override void OnMetadataChanged(object sender, MetadataCacheServiceEventArgs args)
        {
            base.OnMetadataChanged(sender, args);

            // Events for other agents are passed to the base class only.
            if (args.Agent.Id == Id)
            {
                OnAgentVersionChanged(args.AgentMetadata);
            }
        }

        /// <summary>
        /// Runs only when the reported version differs from LastKnownVersion. All changes go into
        /// the one settings object, which is written back by ProtectionSettings.Set at the end.
        /// </summary>
        protected virtual void OnAgentVersionChanged(AgentMetadata agentMetadata)
        {
            //Update metadata credentials/post support to 6.1+ support
            Version newVersion = agentMetadata.Version;

            if (newVersion != LastKnownVersion)
            {
                AgentProtectionSettings settings = AgentProtectionSettings;

                settings.LastKnownVersion = newVersion;

                Version coreVersion = MetadataCacheService.GetCoreMetadata().Version;
                // The flag below is true for the Version9x, Windows, Mac, Linux and CentOS
                // families and false for any other family. The comparison uses the full Version,
                // minor parts included. For example, a Windows agent at 6.0 under a 7.0 core
                // raises no event. An agent of an unlisted family that is older than the core
                // raises AgentVersionMuchOlderEvent, unless its metadata is
                // AgentMetadataVirtualMachine.
                if ((coreVersion != null) && (newVersion != null))
                {
                    //8328 - Handle Sonora agent with different minor version from core.
                    //Ignore minor versions and only include Core major version, agent OS version and agent major version.
                    bool isAgentAndCoreFromDifferentMajorVersion = !(agentMetadata.OSVersion != OperatingSystemFamily.Version9x &&
                                                                   agentMetadata.OSVersion != OperatingSystemFamily.Windows &&
                                                                   agentMetadata.OSVersion != OperatingSystemFamily.Mac &&
                                                                   agentMetadata.OSVersion != OperatingSystemFamily.Linux) ||
                                                                   agentMetadata.OSVersion == OperatingSystemFamily.CentOS;

                    if (coreVersion > newVersion && !isAgentAndCoreFromDifferentMajorVersion)
                    {
                        if (agentMetadata as AgentMetadataVirtualMachine == null)
                        {
                            EventGenerator.GenerateEvent<AgentVersionMuchOlderEvent, ProtectionEventDetailsInfo>(
                                new ProtectionEventDetailsInfo(agentMetadata.AgentId));
                        }
                    }
                }

                if (agentMetadata.AgentFeatures.HasFlag(AgentFeatures.DirectToTarget))
                {
                    // The second delegate is true only while the flag is still false, so the
                    // setting is only turned on and never turned off here.
                    Configuration.OfTransfer.Change(configuration => configuration.EnableDirectToTargetTransfer = true,
                                                    configuration => !configuration.EnableDirectToTargetTransfer);
                }

                // Update settings with old metadata credentials
                AgentsValidationHelper.VerifyOldAgentsMetadataCredentials(settings.MetadataCredentials, agentMetadata.AgentFeatures);

                Configuration.ProtectionSettings.Set(settings);
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
        #endregion

        #region Agent client's invocations error handling

        /// <summary>
        /// Every outcome updates Status. Success moves a CredentialsError, OutOfDate, Offline or
        /// Unknown agent to Online. AuthenticationException and HttpUnauthorizedRequestException
        /// set CredentialsError. Client-server errors, 404 responses, AgentIsOfflineException and
        /// any other exception set Offline. Other invalid responses, failed service calls and
        /// HttpStageProcessingException set OutOfDate. Exceptions are rethrown, except that
        /// client-server errors and 404 responses are wrapped in AgentIsOfflineException. A null
        /// func returns default without contacting the agent.
        /// </summary>
        protected virtual TResult AgentClientSend<TResult>(Func<TResult> func)
        {
            if (func == null)
            {
                return default(TResult);
            }

            try
            {
                TResult result = func.Invoke();
                OnMetadataObtainedSuccessfully();
                return result;
            }
            catch (AuthenticationException)
            {
                OnAuthenticationError();
                throw;
            }
            catch (WCFClientBase.HttpUnauthorizedRequestException)
            {
                OnAuthenticationError();
                throw;
            }
            catch (WCFClientBase.ClientServerErrorException e)
            {
                OnAgentNotReachableError();
                throw new AgentIsOfflineException(e);
            }
            catch (WCFClientBase.InvalidResponseException exception)
            {
                // Only a 404 counts as the agent being offline; any other status code marks the
                // agent OutOfDate.
                if (exception.StatusCode == System.Net.HttpStatusCode.NotFound)//redirection situation
                {
                    OnAgentNotReachableError();
                    throw new AgentIsOfflineException(exception);
                }
                OnAgentCommunicationFailed();
                throw;
            }
            catch (WCFClientBase.ServiceMethodCallFailedException)
            {
                OnAgentCommunicationFailed();
                throw;
            }
            catch (HttpStageProcessingException) //thrown by Microsoft Http library when SSL fails, usually certificate issues.
            {
                OnAgentCommunicationFailed();
                throw;
            }
            catch (AgentIsOfflineException)
            {
                OnAgentNotReachableError();
                throw;
            }
            catch (Exception)
            {
                // Catch-all placed last, after every more specific clause, so any unlisted failure
                // still marks the agent Offline.
                OnAgentNotReachableError();
                throw;
            }
        }

        /// <summary>
        /// Verifies agent id in metadata.
        /// </summary>
        /// <param name="agentId">The agent identifier.</param>
        protected virtual void VerifyAgentId(Guid agentId)
        {
            // An empty id in metadata is accepted without comparison; only a non-empty id that
            // differs from Id fails.
            if (agentId != Guid.Empty)
            {
                if (agentId != Id)
                {
                    _logger.Error("Verification ids is failed: Core agent id {0}, agent id {1}", Id, agentId);
                    throw new AgentIsOfflineException(AgentsLocalization.AgentIdsIsNotEqual);
                }
            }
        }

        #endregion

        #region IAgent methods

        protected override bool IsSuitableForDirectToTargetTransfer(AgentMetadata cachedMetadata)
        {
            return Repository != null
                && Repository.RepositoryType == RepositoryType.ExternalVmwareDevice
                && cachedMetadata != null
                && cachedMetadata.AgentFeatures.HasFlag(AgentFeatures.DirectToTarget)
                && (cachedMetadata.Version > MinimalDirectToTagetVersion || cachedMetadata.Version == DebugVersion);
        }

        protected override bool IsSuitableForClientSideDeduplication(AgentMetadata cachedMetadata)
        {
            // Sums NumberOfCores over all processors. For example, two processors with 4 cores
            // each give 8, which qualifies when the minimum constant is at most 8.
            return Repository != null
                && Repository.RepositoryType == RepositoryType.ExternalVmwareDevice
                && cachedMetadata != null
                && cachedMetadata.Processors != null
                && !(cachedMetadata.Processors.Sum(p => p.NumberOfCores) < O3EConstants.MinimumNumberOfCoresForClientSideDeduplication);
        }

        protected void OnMetadataObtainedSuccessfully()
        {
            // Only these four statuses are promoted to Online; any other status is left unchanged
            // on success.
            if (Status == AgentStatus.CredentialsError ||
                Status == AgentStatus.OutOfDate ||
                Status == AgentStatus.Offline ||
                Status == AgentStatus.Unknown)
            {
                SetAgentStatus(AgentStatus.Online, !_deleted);
            }
        }
        #endregion

        #region Helpers methods

        /// <summary>
        /// The three helpers below set the fixed status for each failure class in AgentClientSend,
        /// each passing true as the second argument.
        /// </summary>
        private void OnAgentNotReachableError()
        {
            SetAgentStatus(AgentStatus.Offline, true);
        }

        private void OnAgentCommunicationFailed()
        {
            SetAgentStatus(AgentStatus.OutOfDate, true);
        }

        private void OnAuthenticationError()
        {
            SetAgentStatus(AgentStatus.CredentialsError, true);
        }

        private void FillJobsInfo(AgentInfo agentInfo, ICollection<IBackgroundJob> activeJobs = null)
        {
            // A null list falls back to the provider's current active jobs. For each job kind,
            // only the first job that lists this agent is used.
            activeJobs = activeJobs ?? BackgroundJobsProvider.ActiveJobs;
            
            // transfer job
            IBackgroundJob activeJob = activeJobs.FirstOrDefault(job => job is ITransferJob && job.Request.AgentIds.Contains(Id));
            if (activeJob != null)
            {
                agentInfo.SnapshotProgress = activeJob.PercentProgress;
            }

            // export job
            activeJob = activeJobs.FirstOrDefault(job => job is IExportJob && job.Request.AgentIds.Contains(Id));
            if (activeJob != null)
            {
                agentInfo.ExportProgress = activeJob.PercentProgress;
                agentInfo.IsAdHocExport = ((ExportJobRequest)activeJob.Request).IsAdHocExport;
            }

            // seed drive job
            activeJob = activeJobs.FirstOrDefault(job => job is Backup.Jobs.IBackupJob && job.Request.AgentIds.Contains(Id) && ((BackupJobRequest)job.Request).IsSeedDrive);
            if (activeJob != null)
            {
                agentInfo.SeedDriveProgress = activeJob.PercentProgress;
                agentInfo.SeedDriveLocation = ((BackupJobRequest)activeJob.Request).Location.Path;
                agentInfo.SeedDriveJobId = activeJob.Id;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is not so serious error to fail everything")]
        private void DisableVolumesLoggingInternal(IEnumerable<VolumeName> volumeNames, CancellationToken cancellationToken)
        {
            // Cancellation is checked outside the try, so it stops the loop. A cancellation thrown
            // inside the helper is caught and logged like other errors, and then stops the loop at
            // the next check.
            foreach (VolumeName volumeName in volumeNames)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    DisableVolumeLoggingAndDeleteChangeLogsInternal(volumeName, cancellationToken);
                }
                catch (Exception exception)
                {
                    _logger.ErrorException(exception, "Failed to disable change logging for volume '{0}'", volumeName);
                }
            }
        }

        /// <summary>
        /// Logging is disabled before any change log is deleted. If cancellation comes partway
        /// through, logging stays disabled and the remaining log files are left on the agent.
        /// </summary>
        private void DisableVolumeLoggingAndDeleteChangeLogsInternal(VolumeName volume, CancellationToken cancellationToken)
        {
            // Disable volume logging (actual I/O will take place)

            IAgentClient agentClient = GetAgentClient();

            // Uses GetAgentClient rather than the field, so a subclass override of the client
            // applies here.
            agentClient.DisableVolumeLogging(volume.GuidName, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            _logger.Debug("Agent '{0}' disabled logging changes for volume '{1}'", DisplayName, volume);

            // Delete physical change logs for the disabled logging

            ChangeLogsCollection changeLogs = agentClient.EnumerateDriverChangeLogs(volume.GuidName, cancellationToken);
            foreach (DriverChangeLogFile changeLog in changeLogs)
            {
                cancellationToken.ThrowIfCancellationRequested();

                agentClient.DeleteDriverChangeLogFile(volume.GuidName, changeLog.Name, cancellationToken);
                _logger.Debug("Agent '{0}' deleted driver change log file '{1}' for volume '{2}'", DisplayName, changeLog.Name, volume);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Should no throw.")]
        private void SynchronizeCoreNameOnAgent(CancellationToken cancellationToken)
        {
            if (AgentType != AgentType.ProtectedAgent && AgentType != AgentType.VcdVm) return;

            try
            {
                _logger.Trace("Syncing Core's host name for Agent '{0}'", DisplayName);

                string coreName = Environment.MachineName;
                // Reads the pairing settings the agent holds. If the stored core name differs from
                // this machine's name, it pairs again with only CoreName changed. Any error is
                // logged at Trace level and swallowed.
                AgentPairingSettings settings = _agentClient.GetPairingSettings();

                if (settings.CoreName != coreName)
                {
                    string oldCoreName = settings.CoreName;
                    settings.CoreName = coreName;
                    _agentClient.Pair(settings, cancellationToken);
                    _logger.Info("Core's host name '{0}' changed to '{1}' for Agent '{2}'", oldCoreName, coreName, DisplayName);
                }
                else
                {
                    _logger.Trace("Core's host name on Agent '{0}' is in sync.", DisplayName);
                }

            }
            catch (Exception e)
            {
                _logger.TraceException(e, "While syncing core host name for Agent '{0}'", DisplayName);
            }
        }

        private void DisableVolumeLoggingForRecentlyExcludedVolumes(CancellationToken cancellationToken)
        {
            // Disable change tracking for the recently excluded volumes
            // We should try to disable tracking only for online agents.

            if (Status != AgentStatus.Online) return;

            // The list is cleared after the disabling step, so volumes whose disabling failed and
            // was logged are cleared too. If cancellation escapes the disabling step, Clear is not
            // reached and the list is kept.
            lock (LockObject)
            {
                DisableVolumesLoggingInternal(
                    Configuration.OfProtection.Get().RecentlyExcludedVolumes, cancellationToken);

                // Remove all recently excluded volumes.
                if (Configuration.OfProtection.Get().RecentlyExcludedVolumes.Any())
                {
                    Configuration.OfProtection.Change(config => config.RecentlyExcludedVolumes.Clear());
                }

            }
        }
        #endregion
    }
}
