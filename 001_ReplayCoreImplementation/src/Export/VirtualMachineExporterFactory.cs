/*
 * Gets the long-lived services that every export needs once, through the constructor. On each
 * Create call it turns the agent id into an agent and builds a new VirtualMachineExporterWindows.
 * That exporter receives those shared services plus the per-export volume images, location,
 * parameters and cancellation token. The agent is looked up among all known agents, not only
 * protected ones. Whether failover settings are written depends solely on the agent's runtime
 * type.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Replay.Common.Contracts.CoreCallback;
using Replay.Common.Contracts.PowerShellExecution;
using Replay.Common.Contracts.Utilities.DiskQuota;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Win32Api;
using Replay.Agent.Contracts.CoreCallback;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Cloud;
using Replay.Core.Contracts.Export;
using Replay.Core.Contracts.Metadata.Cache;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.VSphere;
using Replay.Core.Implementation.Mounts;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.Core.Implementation.Export
{
    /// <summary>
    /// Gives the exporter of an agent's volume images: the exporter writes the volumes and disks through the target's
    /// virtual machine builder and makes the exported Windows start as a virtual machine. The failover settings of
    /// the agent (how the exported machine calls this Core back) are written for a replicated agent only.
    /// </summary>
    public class VirtualMachineExporterFactory : IVirtualMachineExporterFactory
    {
        private readonly IRecoveryPointStorageMetadataFactory _recoveryPointStorageMetadataFactory;
        private readonly IVirtualMachineBuilderFactory _virtualMachineBuilderFactory;
        private readonly IVolumeBlockExportSelectorFactory _volumeBlockExportSelectorFactory;
        private readonly IP2VPostprocessor _postprocessor;
        private readonly ILocalMountFactory _localMountFactory;
        private readonly IRecoveryPointsProvider _recoveryPointsProvider;
        private readonly ICoreCallbackConfigurationWriter _coreCallbackConfigurationWriter;
        private readonly IPowerShellConfigurationWriter _powerShellConfigurationWriter;
        private readonly ICoreCallbackServiceConfigurationFactory _coreCallbackServiceConfigurationFactory;
        private readonly IFileSystemCompatibilityValidator _fileSystemCompatibilityValidator;
        private readonly IMetadataCacheService _metadataCacheService;
        private readonly ICloudService _cloudService;
        private readonly IVSphereService _vsphereService;
        private readonly IWin32 _win32;
        /// <summary>
        /// Used only in Create, to resolve the agent; every other field goes unchanged to each
        /// exporter built.
        /// </summary>
        private readonly IAgentsProvider _agentsProvider;
        private readonly IDiskQuotaControlFactory _diskQuotaControlFactory;
        private readonly IConfigurationService _configurationService;

        /// <summary>
        /// Each dependency is stored as given, with no null checks.
        /// </summary>
        public VirtualMachineExporterFactory(IRecoveryPointStorageMetadataFactory recoveryPointStorageMetadataFactory, IVirtualMachineBuilderFactory virtualMachineBuilderFactory,
            IVolumeBlockExportSelectorFactory volumeBlockExportSelectorFactory, IP2VPostprocessor postprocessor, ILocalMountFactory localMountFactory,
            IRecoveryPointsProvider recoveryPointsProvider, ICoreCallbackConfigurationWriter coreCallbackConfigurationWriter, IPowerShellConfigurationWriter powerShellConfigurationWriter,
            ICoreCallbackServiceConfigurationFactory coreCallbackServiceConfigurationFactory, IFileSystemCompatibilityValidator fileSystemCompatibilityValidator,
            IMetadataCacheService metadataCacheService, ICloudService cloudService, IVSphereService vsphereService, IWin32 win32, IAgentsProvider agentsProvider,
            IDiskQuotaControlFactory diskQuotaControlFactory, IConfigurationService configurationService)
        {
            _recoveryPointStorageMetadataFactory = recoveryPointStorageMetadataFactory;
            _virtualMachineBuilderFactory = virtualMachineBuilderFactory;
            _volumeBlockExportSelectorFactory = volumeBlockExportSelectorFactory;
            _postprocessor = postprocessor;
            _localMountFactory = localMountFactory;
            _recoveryPointsProvider = recoveryPointsProvider;
            _coreCallbackConfigurationWriter = coreCallbackConfigurationWriter;
            _powerShellConfigurationWriter = powerShellConfigurationWriter;
            _coreCallbackServiceConfigurationFactory = coreCallbackServiceConfigurationFactory;
            _fileSystemCompatibilityValidator = fileSystemCompatibilityValidator;
            _metadataCacheService = metadataCacheService;
            _cloudService = cloudService;
            _vsphereService = vsphereService;
            _win32 = win32;
            _agentsProvider = agentsProvider;
            _diskQuotaControlFactory = diskQuotaControlFactory;
            _configurationService = configurationService;
        }

        /// <summary>
        /// Nothing is cached between calls. Each exporter gets its own volume images, location,
        /// parameters and token, while the injected services are shared by all exporters. The
        /// arguments are not checked here and are passed through unchanged.
        /// </summary>
        public IVirtualMachineExporter Create(IEnumerable<IVolumeImage> volumeImages, IVirtualMachineLocation location, VirtualMachineParameters virtualMachineParameters,
            Guid agentId, CancellationToken cancellationToken)
        {
            // A request without an agent (or of one the Core no longer knows) exports without it: no agent type, no failover settings.
            IAgent agent = agentId == Guid.Empty ? null : _agentsProvider.AllKnownAgents.GetValueOrDefault(agentId);
            // The is test is false for null, so an empty or unknown agent id never writes failover
            // settings. A known agent that is not an IReplicatedAgent doesn't write them either.
            bool writeAgentFailoverSettings = agent is IReplicatedAgent;

            // The arguments are positional and must follow the exporter constructor's order. The
            // agent is passed even when failover settings are off. It may be null.
            return new VirtualMachineExporterWindows(_recoveryPointStorageMetadataFactory, _virtualMachineBuilderFactory, _volumeBlockExportSelectorFactory, _postprocessor,
                volumeImages, location, _localMountFactory, _recoveryPointsProvider, _coreCallbackConfigurationWriter, _powerShellConfigurationWriter,
                _coreCallbackServiceConfigurationFactory, _fileSystemCompatibilityValidator, _metadataCacheService, _cloudService, _vsphereService, _win32,
                virtualMachineParameters, cancellationToken, writeAgentFailoverSettings, agent, _diskQuotaControlFactory, _configurationService);
        }
    }
}
