/*
 * Builds the phone-home heartbeat payloads that describe this core, each protected or replicated
 * agent, and each hypervisor host. Each public Build method reads cached metadata and settings
 * from the injected services and maps them onto data contract types. Optional extended metadata is
 * filled in only for the kinds that the configuration's RequiredMetadata flags ask for. The two
 * static CPU helpers copy processor lists into contract Processor objects for the agent and
 * hypervisor builders. Failed or cancelled background jobs since the last contact are gathered by
 * a lazy iterator, so that query runs when the core payload's job results are enumerated, not when
 * the payload is built.
 */
namespace Replay.Core.Implementation.Licensing
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Runtime.InteropServices;

    using GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts;
    using GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts.Extensions;
    using GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts.Hypervisor;

    using Replay.Common.Contracts.Appliance;
    using Replay.Common.Contracts.ApplicationId;
    using Replay.Common.Contracts.CollectionAlgorithms;
    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Contracts.Metadata.Exchange;
    using Replay.Common.Contracts.Metadata.Sql;
    using Replay.Common.Contracts.Metadata.System;
    using Replay.Common.Contracts.Repositories;
    using Replay.Common.Contracts.WmiApi.Environment;
    using Replay.Core.Contracts.Agents;
    using Replay.Core.Contracts.BackgroundJobs;
    using Replay.Core.Contracts.Configuring;
    using Replay.Core.Contracts.Encryption;
    using Replay.Core.Contracts.Licensing;
    using Replay.Core.Contracts.Limitation;
    using Replay.Core.Contracts.Metadata.Cache;
    using Replay.Core.Contracts.Repositories;
    using Replay.Core.Contracts.RecoveryPoints;
    using Replay.Core.Contracts.Replication;
    using Replay.Core.Contracts.Replication.Jobs;
    using Replay.Core.Contracts.Replication.Pairing;
    using Replay.Core.Contracts.Settings;
    using Replay.Core.Contracts.Transfer;
    using Replay.Core.Contracts.VSphere;
    using Replay.Core.Implementation.BackgroundJobs;
    using Replay.Core.Implementation.HyperV.Agents;
    using Replay.Core.Implementation.VSphere;
    using Replay.Reporting.Contracts;

    using Processor = GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts.Processor;
    using RepositoryType = GarneNor.LicensePortal.PhoneHome.WebServices.DataContracts.RepositoryType;

    /// <summary>
    /// Holds no mutable state beyond its injected services, so each Build call computes a fresh
    /// payload from whatever those services report at that moment.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Later")]
    public class HeartbeatBuilder : IHeartbeatBuilder
    {
        /// <summary>
        /// Lowest version the core payload will report; BuildCorePhoneHomeData raises any missing
        /// or older metadata version to this value.
        /// </summary>
        private static readonly Version CoreActualVersion = new Version("6.1.0.1");

        /// <summary>
        /// Fallback protection timestamp, used by GetProtectedTimestamp when the agent's stored
        /// timestamp string cannot be parsed.
        /// </summary>
        private static readonly DateTime ExpirationReferenceTimeUtc = new DateTime(2012, 7, 24, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Supplies the core's own id when the license configuration has no mapped core GUID.
        /// </summary>
        private readonly IApplicationIdService _coreIdService;

        /// <summary>
        /// Looked up by master core id to report the name and pairing state of the core a
        /// replicated agent comes from.
        /// </summary>
        private readonly IRemoteCoresProvider _remoteCoresProvider;

        private readonly ICoreSettingsService _coreSettingsService;

        private readonly IRecoveryPointsProvider _recoveryPointsProvider;

        private readonly IBackgroundJobInfoRetriever _backgroundJobInfoRetriever;

        private readonly IBackgroundJobsProvider _backgroundJobsProvider;

        private readonly IEncryptionKeyService _encryptionKeyService;

        /// <summary>
        /// Enumerated by GetRepositoriesMetadata for per-repository capacity figures.
        /// </summary>
        private readonly IRepositoriesProvider _repositoriesProvider;

        private readonly IMetadataCacheService _metadataCacheService;

        /// <summary>
        /// Its ApplianceModel value is mapped onto the CoreFeature reported for the core.
        /// </summary>
        private readonly ICoreFeaturesProvider _coreFeaturesProvider;

        /// <summary>
        /// Source of the ESX and Hyper-V virtual machine agents and protected agents that are
        /// matched to a hypervisor host by parent id.
        /// </summary>
        private readonly IAgentsProvider _agentsProvider;

        /// <summary>
        /// Passed to the helper methods that total consumed repository and replication repository
        /// space for the core payload.
        /// </summary>
        private readonly IRepositorySizeCalculator _repositorySizeCalculator;

        public HeartbeatBuilder(
            IBackgroundJobInfoRetriever backgroundJobInfoRetriever,
            IBackgroundJobsProvider backgroundJobsProvider,
            IEncryptionKeyService encryptionKeyService,
            IApplicationIdService coreIdService,
            IRepositoriesProvider repositoriesProvider,
            IRemoteCoresProvider remoteCoresProvider,
            ICoreSettingsService coreSettingsService,
            IRecoveryPointsProvider recoveryPointsProvider,
            IMetadataCacheService metadataCacheService,
            ICoreFeaturesProvider coreFeaturesProvider,
            IAgentsProvider agentsProvider,
            IRepositorySizeCalculator repositorySizeCalculator)
        {
            // Stores each dependency as given; none is checked here, so a null only surfaces when
            // a member that uses it runs.
            _backgroundJobInfoRetriever = backgroundJobInfoRetriever;
            _backgroundJobsProvider = backgroundJobsProvider;
            _encryptionKeyService = encryptionKeyService;
            _repositoriesProvider = repositoriesProvider;
            _metadataCacheService = metadataCacheService;
            _remoteCoresProvider = remoteCoresProvider;
            _coreIdService = coreIdService;
            _coreSettingsService = coreSettingsService;
            _recoveryPointsProvider = recoveryPointsProvider;
            _coreFeaturesProvider = coreFeaturesProvider;
            _agentsProvider = agentsProvider;
            _repositorySizeCalculator = repositorySizeCalculator;
        }

        /// <summary>
        /// Reads the cached core metadata once and derives the IP address, gateway, OS string,
        /// version and CPU list from it, so every field describes the same snapshot.
        /// </summary>
        public CorePhoneHomeData BuildCorePhoneHomeData(LicenseConfiguration configuration, ProductType productType)
        {
            var coreMetadata = _metadataCacheService.GetCoreMetadata();
            // The IP is resolved from the machine name, with the metadata as the other source; the
            // gateway is then looked up for that same address.
            var ipAddress = LicenseServiceHelper.GetIpAddressByHostNameOrMetadata(Environment.MachineName, coreMetadata);
            var gatewayAddress = LicenseServiceHelper.GetGatewayByIp(ipAddress, coreMetadata);
            CoreFeature applianceModel;
            // Collapses the appliance models into three feature values: R and DR both report R,
            // and T, Lp and Ep all report T; DL keeps its own value and any other model reports
            // Unknown.
            switch (_coreFeaturesProvider.ApplianceModel)
            {
                case ApplianceModelType.DL:
                    applianceModel = CoreFeature.DL;
                    break;
                case ApplianceModelType.R:
                case ApplianceModelType.DR:
                    applianceModel = CoreFeature.R;
                    break;
                case ApplianceModelType.T:
                case ApplianceModelType.Lp:
                case ApplianceModelType.Ep:
                    applianceModel = CoreFeature.T;
                    break;
                default:
                    applianceModel = CoreFeature.Unknown;
                    break;
            }

            // A null processor list in the metadata yields an empty collection rather than null.
            Collection<Processor> processor = HeartbeatBuilder.CastCpuMetadata(coreMetadata.Processors);
            // Guid uses the mapped core GUID unless it is Guid.Empty, in which case the core's own
            // id is sent. Type reflects the bitness of the running process, not of the OS: 64 for
            // a 64-bit process, otherwise 32.
            var result = new CorePhoneHomeData
            {
                Guid = configuration.MappedCoreGuid.Equals(Guid.Empty)
                           ? _coreIdService.CoreId
                           : configuration.MappedCoreGuid,
                ConsumedRepository =
                    (long)LicenseServiceHelper.GetRepositoriesUsage(_repositorySizeCalculator),
                ConsumedReplicationRepository =
                    (long)LicenseServiceHelper.GetReplicationRepositoriesUsage(_repositorySizeCalculator),
                DisplayName = _coreSettingsService.ReadConfiguration().DisplayName,
                MachineName = Environment.MachineName,
                OS = LicenseServiceHelper.GetOsString(coreMetadata.OSVersion),
                Type = (short)(Environment.Is64BitProcess ? 64 : 32),
                GatewayAddress = gatewayAddress,
                IPAddress = ipAddress,
                Version = null == coreMetadata.Version ? null : coreMetadata.Version.ToString(),
                ExtendedMetadata = GetCoreExtendedMetadata(configuration, coreMetadata),
                CoreFeature = applianceModel,
                ProcessorCollection = processor
            };

            // The service tag is attached only for these three product types; for any other
            // product it stays unset.
            if (productType == ProductType.BMR ||
                productType == ProductType.DPU ||
                productType == ProductType.TWO)
            {
                result.ServiceTag = coreMetadata.TorritixServiceTag;
            }

            if (string.IsNullOrEmpty(result.Version) || new Version(result.Version) < CoreActualVersion)
            {
                result.Version = CoreActualVersion.ToString();
            }

            return result;
        }

        /// <summary>
        /// Builds one agent's payload; an agent whose type implements IReplicatedAgent is reported
        /// with replication details and an id mapped per source core.
        /// </summary>
        public AgentPhoneHomeData BuildAgentPhoneHomeData(LicenseConfiguration configuration, IAgent agent)
        {
            // With no cached metadata an empty AgentMetadata is used, so host name, OS and version
            // come out empty or null instead of failing.
            var agentMetadata = agent.GetCachedMetadata() ?? new AgentMetadata();

            var agentIpAddress = LicenseServiceHelper.SelectIp(agent, agentMetadata);
            long totalProtectedUsedVolumesSpace = 0;
            long totalProtectedVolumesSpace = 0;
            // Both totals start at zero and are filled through ref parameters from the metadata
            // and the agent's protection configuration.
            LicenseServiceHelper.GetProtectedSizes(agentMetadata, agent.Configuration.OfProtection.Get(),
                ref totalProtectedUsedVolumesSpace, ref totalProtectedVolumesSpace);
            var protectedTimestamp = GetProtectedTimestamp(agent);
            var replicatedAgent = agent as IReplicatedAgent;

            // The GUID is mapped from the configuration: a replicated agent's id is mapped
            // together with its source core id, a protected agent's id alone. MachineName falls
            // back to the selected IP address when the metadata has no host name.
            var result = new AgentPhoneHomeData
            {
                Guid = null != replicatedAgent
                        ? configuration.GetMappedReplicatedAgentId(replicatedAgent.ReplicatedFromCoreId, agent.Id)
                        : configuration.GetMappedProtectedAgentId(agent.Id),
                DisplayName = agent.DisplayName,
                MachineName = string.IsNullOrEmpty(agentMetadata.HostName) ? agentIpAddress : agentMetadata.HostName,
                ProtectedTimestamp = protectedTimestamp,
                IPAddress = agentIpAddress,
                GatewayAddress = LicenseServiceHelper.GetGatewayByIp(agentIpAddress, agentMetadata),
                AgentLastStatus = Enum.GetName(typeof(AgentStatus), agent.Status),
                ProtectedSpace = GetRepoConsumedSpace(agent),
                TotalProtectedUsedVolumesSpace = totalProtectedUsedVolumesSpace,
                TotalProtectedVolumesSpace = totalProtectedVolumesSpace,
                OS = LicenseServiceHelper.GetOsString(agentMetadata.OSVersion),
                IsPaused = LicenseServiceHelper.GetAgentProtectionPaused(agent),
                IsReplicated = false,
                Version = null == agentMetadata.Version ? null : agentMetadata.Version.ToString(),
                IsVirtual = agent.IsVirtual,
                Mode = 1,
                ExtendedMetadata = GetAgentExtendedMetadata(configuration.RequiredMetadata, agent, agentMetadata),
                ProcessorCollection = PrepareCpuMetadata(agentMetadata)
            };

            // IsReplicated starts false in the initializer and is only switched on here, once the
            // agent is known to be a replica.
            if (null != replicatedAgent)
            {
                result.IsReplicated = true;
                // The source core's GUID is always set from the configuration mapping, even when
                // that master core is not currently known locally.
                result.ReplicatedFrom = new ReplicatedCore
                {
                    Guid = configuration.GetMappedMasterCoreId(replicatedAgent.ReplicatedFromCoreId)
                };

                IRemoteMasterCore masterCore;
                // Name and last pairing state are filled only when the source core is among the
                // known master cores; otherwise they stay unset.
                if (_remoteCoresProvider.AllMasterCores.TryGetValue(replicatedAgent.ReplicatedFromCoreId, out masterCore))
                {
                    result.ReplicatedFrom.Name = masterCore.DisplayName;
                    result.ReplicatedFrom.LastStatus = Enum.GetName(
                        typeof(ReplicationPairingState),
                        masterCore.SyncPairingStatus().State);
                }
            }

            return result;
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Later")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "That's by design")]
        public HypervisorPhoneHomeData BuildHypervisorPhoneHomeData(IAgent agent)
        {
            var agentMetadata = agent.GetCachedMetadata() ?? new AgentMetadata();
            var childIdCollection = new List<string>();
            var cpuCollection = new Collection<Processor>();

            // For an ESX host the children are its ESX virtual machine agents plus any protected
            // ESX virtual machines with the same parent that are not already listed.
            if (agent.MachineFlags.HasFlag(MachineFlags.VirtualEsx))
            {
                var esxServerAgent = agent as EsxServerAgent;
                if (esxServerAgent != null)
                {
                    // Ids are compared as strings, so the Contains checks below match on the same
                    // string form used for the output list.
                    childIdCollection =
                        _agentsProvider.EsxVirtualMachineAgents.Values
                            .Where(child => child.ParentAgentId == esxServerAgent.Id)
                            .Select(x => x.Id.ToString())
                            .ToList();

                    // The Contains filter keeps an agent that appears in both sources from being
                    // listed twice.
                    var agentsIds = _agentsProvider.ProtectedAgents.Values
                            .Where(child => child.ParentAgentId == esxServerAgent.Id &&
                                child.VirtualMachineType == VirtualMachineType.EsxVirtualMachine &&
                                !childIdCollection.Contains(child.Id.ToString()))
                            .Select(x => x.Id.ToString())
                            .ToArray();
                    childIdCollection.AddRange(agentsIds);

                    // For a host, CPUs come from the host's own metadata through
                    // PrepareCpuMetadata, which prefers the hypervisor section of that metadata.
                    cpuCollection = PrepareCpuMetadata(agentMetadata);
                }
            }

            // Same pattern as the ESX branch, using Hyper-V virtual machine agents and protected
            // Hyper-V virtual machines.
            if (agent.MachineFlags.HasFlag(MachineFlags.VirtualHyperV))
            {
                var hyperVServerAgent = agent as HyperVServerAgent;
                if (hyperVServerAgent != null)
                {
                    childIdCollection =
                        _agentsProvider.HyperVVirtualMachineAgents.Values
                            .Where(child => child.ParentAgentId == hyperVServerAgent.Id)
                            .Select(x => x.Id.ToString())
                            .ToList();

                    var agentsIds = _agentsProvider.ProtectedAgents.Values
                            .Where(child => child.ParentAgentId == hyperVServerAgent.Id &&
                                child.VirtualMachineType == VirtualMachineType.HyperVVirtualMachine &&
                                !childIdCollection.Contains(child.Id.ToString()))
                            .Select(x => x.Id.ToString()).ToArray();
                    childIdCollection.AddRange(agentsIds);

                    cpuCollection = PrepareCpuMetadata(agentMetadata);
                }
            }

            // For a Hyper-V cluster the list starts with the ids of its protected nodes, then adds
            // each node's virtual machines; CPU lists from all nodes are appended into one
            // collection.
            if (agent.AgentType == AgentType.HyperVCluster)
            {
                var hyperVClusterAgent = agent as HyperVClusterAgent;
                if (hyperVClusterAgent != null)
                {
                    var protectedClusterNodes = hyperVClusterAgent.ProtectedClusterNodes;
                    childIdCollection = protectedClusterNodes
                        .Select(a => a.Id.ToString()).ToList();

                    foreach (var hyperVClusterNode in protectedClusterNodes)
                    {
                        // A node without cached metadata still contributes its own id but no
                        // children and no CPUs.
                        var nodeAgentMetadata = hyperVClusterNode.GetCachedMetadata();
                        if (nodeAgentMetadata != null)
                        {
                            // Children are matched by the node metadata's AgentId rather than by
                            // the cluster agent's id.
                            var childIds = _agentsProvider.HyperVVirtualMachineAgents.Values
                                .Where(child => child.ParentAgentId == nodeAgentMetadata.AgentId)
                                .Select(x => x.Id.ToString())
                                .ToArray();
                            childIdCollection.AddRange(childIds);

                            // Protected agents of either virtual machine type count here, minus
                            // any id already in the list, including ids added for earlier nodes.
                            var agentsIds = _agentsProvider.ProtectedAgents.Values
                                .Where(child => child.ParentAgentId == nodeAgentMetadata.AgentId &&
                                                (child.VirtualMachineType == VirtualMachineType.EsxVirtualMachine ||
                                                child.VirtualMachineType == VirtualMachineType.HyperVVirtualMachine) &&
                                                !childIdCollection.Contains(child.Id.ToString()))
                                .Select(x => x.Id.ToString())
                                .ToArray();
                            childIdCollection.AddRange(agentsIds);

                            // Read CPU info from every node
                            cpuCollection.AddRange(CastCpuMetadata(nodeAgentMetadata.Processors));
                        }
                    }
                }
            }

            // Get common data
            long totalProtectedUsedVolumeSpace = 0;
            // These common fields are computed the same way as in BuildAgentPhoneHomeData,
            // including the fallback of machine name to IP when the host name is empty.
            long totalProtectedVolumesSpace = 0;
            LicenseServiceHelper.GetProtectedSizes(agentMetadata, agent.Configuration.OfProtection.Get(),
                ref totalProtectedUsedVolumeSpace, ref totalProtectedVolumesSpace);
            var repoConsumedSpace = GetRepoConsumedSpace(agent);
            var displayName = agent.DisplayName;
            var agentIpAddress = LicenseServiceHelper.SelectIp(agent, agentMetadata);
            var machineName = string.IsNullOrEmpty(agentMetadata.HostName) ? agentIpAddress : agentMetadata.HostName;
            var gatewayAddress = LicenseServiceHelper.GetGatewayByIp(agentIpAddress, agentMetadata);
            var protectedTimestamp = GetProtectedTimestamp(agent);
            var os = LicenseServiceHelper.GetOsString(agentMetadata.OSVersion);
            var version = null == agentMetadata.Version ? null : agentMetadata.Version.ToString();

            return new HypervisorPhoneHomeData
                       {
                           HypervisorId = agent.Id,
                           CurrentType = ConvertToHypervisorType(agent.AgentType),
                           ChildIdCollection = childIdCollection,
                           ProcessorCollection = cpuCollection,
                           TotalProtectedUsedVolumesSpace = totalProtectedUsedVolumeSpace,
                           TotalProtectedVolumesSpace = totalProtectedVolumesSpace,
                           ProtectedSpace = repoConsumedSpace,
                           DisplayName = displayName,
                           GatewayAddress = gatewayAddress,
                           IPAddress = agentIpAddress,
                           MachineName = machineName,
                           ProtectedTimestamp = protectedTimestamp,
                           OS = os,
                           Version = version
                       };
        }

        /// <summary>
        /// Chooses which processor list to report: Hyper-V server metadata wins whenever present,
        /// ESX server metadata is used only when there is no Hyper-V section, and otherwise the
        /// agent's own processors are used. For example, metadata carrying both sections reports
        /// the Hyper-V processors.
        /// </summary>
        public static Collection<Processor> PrepareCpuMetadata(AgentMetadata agentMetadata)
        {
            ProcessorCollection processors = agentMetadata.Processors;

            // The HyperVServerMetadata == null test is what gives the Hyper-V section priority
            // over ESX when both exist.
            if (agentMetadata.EsxServerMetadata != null && agentMetadata.HyperVServerMetadata == null)
            {
                processors = agentMetadata.EsxServerMetadata.Processors;
            }
            else if (agentMetadata.HyperVServerMetadata != null)
            {
                processors = agentMetadata.HyperVServerMetadata.Processors;
            }

            return HeartbeatBuilder.CastCpuMetadata(processors);
        }

        /// <summary>
        /// Copies architecture, clock speed, description, core count and thread count of each entry
        /// into a new contract Processor, keeping order. A null input returns an empty collection,
        /// so callers never receive null.
        /// </summary>
        public static Collection<Processor> CastCpuMetadata(ProcessorCollection cpuMetadata)
        {
            Collection<Processor> result = new Collection<Processor>();
            if (cpuMetadata != null)
            {
                foreach (var cpuItem in cpuMetadata)
                {
                    result.Add(new Processor
                    {
                        Architecture = cpuItem.Architecture,
                        ClockSpeed = cpuItem.ClockSpeed,
                        Description = cpuItem.Description,
                        NumberOfCores = cpuItem.NumberOfCores,
                        NumberOfThreads = cpuItem.NumberOfThreads
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Sums the sizes of every volume image in every recovery point of the agent; for example,
        /// two recovery points with images of 10 and 20 and of 5 give 35.
        /// </summary>
        private long GetRepoConsumedSpace(IAgent agent)
        {
            // Some agent are unprotected and have no repo -== Undefined status
            if (null != agent.Repository && RepositoryStatus.Ready == agent.Repository.Status)
            {
                // Recovery points are only queried when the repository exists and is Ready; any
                // other status reports 0.
                var rps = _recoveryPointsProvider.QueryRecoveryPoints(agent.Id, false);

                if (rps != null && rps.Any())
                {
                    // Each size is converted to long so the total is summed with the long overload
                    // of Sum.
                    return (from rp in rps.Values from vi in rp.VolumeImages select vi.Size).Sum(size => (long)size);
                }
            }

            return 0;
        }

        /// <summary>
        /// Turns the failure flags into the background job types to search for; several flags
        /// combine their types, and with none of the five flags set the sequence is empty.
        /// </summary>
        private static IEnumerable<BackgroundJobType> GetJobTypes(ExtendedMetadataTypes requiredExtendedMetadataTypes)
        {
            if (requiredExtendedMetadataTypes.HasFlag(ExtendedMetadataTypes.FailedReplication))
            {
                yield return BackgroundJobType.ReplicationCoreJob;
                yield return BackgroundJobType.ReplicateToTargetRepositoryJob;
            }

            if (requiredExtendedMetadataTypes.HasFlag(ExtendedMetadataTypes.FailedExportEnvironment))
            {
                yield return BackgroundJobType.ResetRecoveryPointSecretsJob;
                yield return BackgroundJobType.ExportRecoveryPointJob;
            }

            if (requiredExtendedMetadataTypes.HasFlag(ExtendedMetadataTypes.FailedLocalExport))
            {
                yield return BackgroundJobType.ExportRecoveryJob;
                yield return BackgroundJobType.MoveVirtualMachineJob;
                yield return BackgroundJobType.RollbackRecoveryJob;
            }

            if (requiredExtendedMetadataTypes.HasFlag(ExtendedMetadataTypes.FailedTransfer))
            {
                yield return BackgroundJobType.TransferJob;
            }

            if (requiredExtendedMetadataTypes.HasFlag(ExtendedMetadataTypes.FailedVerification))
            {
                yield return BackgroundJobType.VerificationJob;
            }
        }

        /// <summary>
        /// Iterator body: nothing here, including the timestamp parse and the job query, runs until
        /// the returned sequence is enumerated.
        /// </summary>
        private IEnumerable<CoreJobExecutionResult> GetCoreJobExecutionResults(Guid? coreId, LicenseConfiguration configuration)
        {
            var jobTypes = GetJobTypes(configuration.RequiredMetadata).ToList();
            // LastContactTimestamp is parsed with the invariant culture, so it must be stored in a
            // format that culture accepts.
            var lastContactTimestamp = DateTime.Parse(configuration.LastContactTimestamp, CultureInfo.InvariantCulture);
            // With no job types requested, the sequence ends empty without querying any jobs.
            if (jobTypes.Any())
            {
                // The search window opens at the last contact only when that was less than two
                // whole days ago, otherwise 24 hours back. For example, a last contact 30 hours
                // ago gives Days = 1 and a 30-hour window, while 50 hours ago gives Days = 2 and a
                // 24-hour window.
                var searchParameters = new BackgroundJobSearchParameters
                {
                    JobTypes = new BackgroundJobTypeCollection(jobTypes),
                    MaxStartTime = DateTime.UtcNow,
                    MinStartTime = DateTime.UtcNow.Subtract(lastContactTimestamp).Days <= 1 ? lastContactTimestamp : DateTime.UtcNow.AddDays(-1),
                    JobStatusFlags = JobStatusFlags.Failed | JobStatusFlags.Cancelled,
                    JobKindFlags = BackgroundJobKindFlags.All
                };

                // Matches are re-read by id from the jobs provider to get the full job info, and
                // the list is materialized before the loop starts.
                List<BackgroundJobInfo> matchingJobs = _backgroundJobInfoRetriever
                    .GetMatchingJobs(searchParameters)
                    .Select(x => _backgroundJobsProvider.GetInfoById(x.Id)).ToList();

                // Each matching job always yields a generic CoreJobExecutionResult at the end of
                // its iteration; verification and transfer jobs may first yield a more specific
                // result, so one job can appear twice in the output.
                foreach (var matchingJob in matchingJobs)
                {
                    if (matchingJob.JobType == BackgroundJobType.VerificationJob)
                    {
                        // State is Failed only for JobStatus.Failed; any other status, including a
                        // cancelled one, is reported as Succeeded.
                        var replicasulstItem = new ReplicationJobResult
                        {
                            SourceCoreGuid = coreId,
                            JobType = matchingJob.JobType,
                            StartTime = matchingJob.StartTime,
                            State = matchingJob.Status != JobStatus.Failed ? StateEnum.Succeeded : StateEnum.Failed,
                            JobGuid = matchingJob.Id,
                        };

                        // The detailed result is yielded only when the request is a
                        // ReplicationJobRequest; otherwise only the generic entry follows.
                        var request = matchingJob.Request as ReplicationJobRequest;

                        if (request != null && replicasulstItem != null)
                        {
                            replicasulstItem.AgentGuid = matchingJob.Request.AgentIds;
                            replicasulstItem.TransmittedData = matchingJob.TransmittedData;
                            replicasulstItem.TargetCoreGuid = request.RemoteSlaveCoreId;
                            yield return replicasulstItem;
                        }
                    }

                    // Transfer jobs report the first agent id of the request, or Guid.Empty when
                    // there is no TransferJobRequest or it has no agent ids, and use TotalWork as
                    // the transmitted amount.
                    if (matchingJob.JobType == BackgroundJobType.TransferJob)
                    {
                        var request = matchingJob.Request as TransferJobRequest;
                        Guid agentGuid = Guid.Empty;
                        if (request?.AgentIds != null)
                        {
                            agentGuid = request.AgentIds.FirstOrDefault();
                        }

                        TransferJobResult transferItem = new TransferJobResult
                        {
                            JobGuid = matchingJob.Id,
                            SourceCoreGuid = coreId,
                            AgentId = agentGuid,
                            JobType = matchingJob.JobType,
                            StartTime = matchingJob.StartTime,
                            State = matchingJob.Status != JobStatus.Failed ? StateEnum.Succeeded : StateEnum.Failed,
                            TransmittedData = matchingJob.TotalWork
                        };

                        // TargetCoreGuid is not filled yet
                        yield return transferItem;
                    }

                    // Same state rule as above: only JobStatus.Failed maps to Failed.
                    yield return new CoreJobExecutionResult
                    {
                        JobGuid = matchingJob.Id,
                        SourceCoreGuid = coreId,
                        JobType = matchingJob.JobType,
                        StartTime = matchingJob.StartTime,
                        State = matchingJob.Status != JobStatus.Failed ? StateEnum.Succeeded : StateEnum.Failed
                    };
                }
            }
        }

        /// <summary>
        /// Each section is filled only when its flag is set in requiredMetadata; unrequested fields
        /// keep their defaults. MachineFlags is copied regardless of the flags.
        /// </summary>
        private static AgentExtendedMetadata GetAgentExtendedMetadata(ExtendedMetadataTypes requiredMetadata, IAgent agent, AgentMetadata agentMetadata)
        {
            var result = new AgentExtendedMetadata();
            if (requiredMetadata.HasFlag(ExtendedMetadataTypes.Encryption))
            {
                // Encryption is inferred purely from the agent having a non-empty encryption key
                // id.
                result.IsEncrypted = !string.IsNullOrEmpty(agent.EncryptionKeyId);
            }

            if (requiredMetadata.HasFlag(ExtendedMetadataTypes.Exchange))
            {
                if (agentMetadata.IsExchangeInstalled)
                {
                    result.HasExchangeServer = true;
                    // The Exchange version number becomes the major part of a Version with minor
                    // 0, so a value of N is sent as N.0. The database count is the number of mail
                    // stores, or 0 when that list is null.
                    result.ExchangeServerMetadata = new ExtendedServerMetadata
                    {
                        Version = new Version(Convert.ToInt32((int)agentMetadata.ExchangeMetadata.ExchangeServer.Version), 0),
                        DatabaseNumber = (null != agentMetadata.ExchangeMetadata.ExchangeServer.MailStores)
                                            ? agentMetadata.ExchangeMetadata.ExchangeServer.MailStores.Count
                                            : 0
                    };
                }
                else
                {
                    result.HasExchangeServer = false;
                }
            }

            if (requiredMetadata.HasFlag(ExtendedMetadataTypes.Sql))
            {
                if (agentMetadata.IsSqlServerInstalled)
                {
                    result.HasSqlServer = true;
                    List<ExtendedServerMetadata> sqlServerMetadataList = new List<ExtendedServerMetadata>();
                    // One entry is produced per SQL Server instance, holding its database count
                    // and version.
                    foreach (Instance sqlServerInstance in agentMetadata.SqlMetadata.Instances)
                    {
                        var item = new ExtendedServerMetadata
                        {
                            DatabaseNumber = sqlServerInstance.Databases.Count
                        };

                        Version sqlServerVersion;
                        // A version string that Version.TryParse rejects is sent as a null version
                        // instead of failing the whole heartbeat.
                        item.Version = Version.TryParse(sqlServerInstance.VersionNumber, out sqlServerVersion) ? sqlServerVersion : null;
                        sqlServerMetadataList.Add(item);
                    }

                    result.SQLServerMetadata = sqlServerMetadataList;
                }
                else
                {
                    result.HasSqlServer = false;
                }
            }

            if (requiredMetadata.HasFlag(ExtendedMetadataTypes.Virtualization))
            {
                // EC2 takes precedence: an EC2 instance reports Aws even when the agent is not
                // flagged virtual; otherwise the virtual machine type from the summary metadata is
                // mapped to a host type.
                if (!agent.IsVirtual && !agentMetadata.IsEc2Instance)
                {
                    result.IsVirtualized = false;
                }
                else
                {
                    result.IsVirtualized = true;
                    var commonSummaryMetadata = agentMetadata as CommonSummaryMetadata;
                    result.VirtualHostType = agentMetadata.IsEc2Instance ? VirtualHostTypeDefinition.Aws : commonSummaryMetadata.VirtualMachineType.ToVirtualHostTypeDefinition();
                }
            }

            result.MachineFlags = agent.MachineFlags;

            return result;
        }

        /// <summary>
        /// Fills the core's extended metadata; virtualization, encryption and job results depend on
        /// the configuration flags, while repository metadata is always included.
        /// </summary>
        private CoreExtendedMetadata GetCoreExtendedMetadata(LicenseConfiguration configuration, CoreMetadata coreMetadata)
        {
            var result = new CoreExtendedMetadata();
            ExtendedMetadataTypes requiredExtendedMetadataTypes = configuration.RequiredMetadata;
            if (requiredExtendedMetadataTypes.HasFlag(ExtendedMetadataTypes.Virtualization))
            {
                // EC2 is checked first, so an EC2 core reports Aws whatever its virtual machine
                // type; a physical core reports not virtualized and leaves VirtualHostType at its
                // default.
                if (coreMetadata.IsEc2Instance)
                {
                    result.VirtualHostType = VirtualHostTypeDefinition.Aws;
                    result.IsVirtualized = true;
                }
                else
                {
                    if (coreMetadata.VirtualMachineType == VirtualMachineType.Physical)
                    {
                        result.IsVirtualized = false;
                    }
                    else
                    {
                        result.IsVirtualized = true;
                        result.VirtualHostType = coreMetadata.VirtualMachineType.ToVirtualHostTypeDefinition();
                    }
                }
            }

            if (requiredExtendedMetadataTypes.HasFlag(ExtendedMetadataTypes.Encryption))
            {
                // Reports only the number of encryption keys known to the core.
                result.EncryptionKeyNumber = _encryptionKeyService.GetAllKeys().Count();
            }

            // The repository sequence is lazy, so repositories are read when the payload is
            // enumerated, not here.
            result.RepositoriesMetadata = GetRepositoriesMetadata();

            // These five flags are exactly the ones GetJobTypes maps to job types, so whenever
            // this is true the job search has at least one type.
            bool jobMetadataFlagSet =
                requiredExtendedMetadataTypes.HasFlag(ExtendedMetadataTypes.FailedLocalExport) ||
                    requiredExtendedMetadataTypes.HasFlag(ExtendedMetadataTypes.FailedReplication) ||
                     requiredExtendedMetadataTypes.HasFlag(ExtendedMetadataTypes.FailedExportEnvironment) ||
                      requiredExtendedMetadataTypes.HasFlag(ExtendedMetadataTypes.FailedTransfer) ||
                       requiredExtendedMetadataTypes.HasFlag(ExtendedMetadataTypes.FailedVerification);

            if (jobMetadataFlagSet)
            {
                 // The lazy iterator is stored as is; the job search runs, and the last-contact
                 // timestamp is parsed, when CoreJobExecutionResults is enumerated. The source
                 // core id is the metadata's CoreId, not the mapped GUID sent as the core's Guid.
                 result.CoreJobExecutionResults = GetCoreJobExecutionResults(coreMetadata.CoreId, configuration);
            }

            return result;
        }

        /// <summary>
        /// Maps each repository to its id, network or local kind, capacity and engine type through
        /// a deferred Select.
        /// </summary>
        private IEnumerable<RepositoryMetadata> GetRepositoriesMetadata()
        {
            // UsedSize is capacity minus available space; for example a capacity of 1000 with 400
            // available reports 600.
            return _repositoriesProvider.AllRepositories.Values.Select(repository => new RepositoryMetadata
            {
                Guid = repository.Id.ToString(),
                RepositoryType = repository.GetInfo().IsNetworkRepository ? RepositoryTypeDefinition.NetworkRepository : RepositoryTypeDefinition.LocalRepository,
                TotalSize = (long)repository.TotalCapacity,
                UsedSize = (long)(repository.TotalCapacity - repository.TotalAvailable),
                RepositoryEngineType = GetRepositoryType(repository.RepositoryType)
            });
        }

        /// <summary>
        /// DDFS repositories report V2, FrequentIncrements report V1, and any other engine reports
        /// Unknown.
        /// </summary>
        private static RepositoryType GetRepositoryType(Common.Contracts.Repositories.RepositoryType repositoryType)
        {
            if (repositoryType == Common.Contracts.Repositories.RepositoryType.DDFS)
            {
                return RepositoryType.V2;
            }

            if (repositoryType == Common.Contracts.Repositories.RepositoryType.FrequentIncrements)
            {
                return RepositoryType.V1;
            }

            return RepositoryType.Unknown;
        }

        /// <summary>
        /// Both the Hyper-V cluster and the standalone Hyper-V server map to HyperVStandAlone; ESX
        /// server and vCenter map to their own values, and any other agent type maps to Unknown.
        /// </summary>
        private static HypervisorType ConvertToHypervisorType(AgentType agentType)
        {
            switch (agentType)
            {
                case AgentType.HyperVCluster:
                    return HypervisorType.HyperVStandAlone;
                case AgentType.ESXServer:
                    return HypervisorType.Esx;
                case AgentType.ESXVCenter:
                    return HypervisorType.ESXVCenter;
                case AgentType.HyperVServer:
                    return HypervisorType.HyperVStandAlone;
                default:
                    return HypervisorType.Unknown;
            }
        }

        /// <summary>
        /// Parses the stored protection timestamp with the invariant culture; a null, empty or
        /// unparseable string yields ExpirationReferenceTimeUtc instead of throwing.
        /// </summary>
        private static DateTime GetProtectedTimestamp(IAgent agent)
        {
            var protectedTimestampString = agent.Configuration.ProtectionSettings.Get().ProtectionTimestamp;
            DateTime protectedTimestamp;
            if (!DateTime.TryParse(protectedTimestampString, CultureInfo.InvariantCulture, DateTimeStyles.None, out protectedTimestamp))
            {
                protectedTimestamp = ExpirationReferenceTimeUtc;
            }

            return protectedTimestamp;
        }
    }
}
