/*
 * Builds the builders that write volume images for recovery points: full, incremental,
 * direct-to-target, cloud, raw and O3E direct replication variants. Each public method makes an
 * AgentAssociation from the parameters' agent id and display name. It then gets an
 * implementation-dependent snapshot builder from one of three places: the repository, the previous
 * volume image's snapshot, or the incomplete-builder holder. That snapshot builder is wrapped in a
 * builder class together with the shared recovery points storage and volume image factory. The
 * full, direct-to-target, raw and O3E paths first block until repository maintenance for the agent
 * has finished.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackupStorage;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.RecoveryPoints.ImplementationDependent.O3E.Phantom;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E.DR;
using Replay.Core.Implementation.RecoveryPoints.ImplementationDependent.O3E.Phantom;

namespace Replay.Core.Implementation.RecoveryPoints
{
    /// <summary>
    /// All state is the injected services below, so one instance can serve any number of create
    /// calls; each call returns a new builder that owns its snapshot builder.
    /// </summary>
    public class VolumeImageBuilderFactory : IVolumeImageBuilderFactory
    {
        private readonly IRepositoriesMaintenanceManager _repositoriesMaintenanceManager;
        private readonly IVolumeImageFactory _volumeImageFactory;
        private readonly IRecoveryPointsStorage _recoveryPointsStorage;
        private readonly IAgentsProvider _agentsProvider;
        private readonly IIncompleteBuilderHolderService _incompleteBuilderHolderService;

        /// <summary>
        /// Stores the dependencies as given, with no null checks; a null shows up only when a
        /// create method uses that service.
        /// </summary>
        public VolumeImageBuilderFactory(IRepositoriesMaintenanceManager repositoriesMaintenanceManager, IVolumeImageFactory volumeImageFactory, IRecoveryPointsStorage recoveryPointsStorage, IAgentsProvider agentsProvider, IIncompleteBuilderHolderService incompleteBuilderHolderService)
        {
            _repositoriesMaintenanceManager = repositoriesMaintenanceManager;
            _volumeImageFactory = volumeImageFactory;
            _recoveryPointsStorage = recoveryPointsStorage;
            _agentsProvider = agentsProvider;
            _incompleteBuilderHolderService = incompleteBuilderHolderService;
        }

        /// <summary>
        /// Waits for the agent's repository maintenance before touching the repository, so a new
        /// snapshot builder is not created while maintenance is in progress.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "It is disposed inside Volume Image Builder")]
        public IVolumeImageBuilder CreateVolumeImageBuilder(VolumeImageBuilderParameters builderParameters)
        {
            _repositoriesMaintenanceManager.WaitAgentRepositoryMaintenanceFinished(builderParameters.AgentId);
            var agentAssociation = new AgentAssociation { AgentDisplayName = builderParameters.AgentDisplayName, AgentId = builderParameters.AgentId };
            // With UsePreviousBuilder set and a repository other than the staging area, the
            // builder left over from an interrupted run is taken out of the holder by the header's
            // ReplayInfo.Id. Item1 is cast with "as", so an entry of another type becomes null. A
            // staging area repository always gets a fresh builder, even when reuse is requested.
            IImplementationDependentVolumeSnapshotBuilder volumeSnapshotBuilder = builderParameters.UsePreviousBuilder && builderParameters.Repository.RepositoryType != Common.Contracts.Repositories.RepositoryType.StagingArea
                ? _incompleteBuilderHolderService.Remove(builderParameters.Header.ReplayInfo.Id).Item1 as IImplementationDependentVolumeSnapshotBuilder
                : builderParameters.Repository.CreateVolumeSnapshotBuilder(builderParameters);

            return new VolumeImageBuilder(_recoveryPointsStorage, builderParameters, agentAssociation, volumeSnapshotBuilder, _volumeImageFactory);
        }

        /// <summary>
        /// The previous image must be the concrete VolumeImage: the direct cast throws
        /// InvalidCastException otherwise, even when a held builder is reused. Unlike the full
        /// path, this method does not wait for repository maintenance.
        /// </summary>
        public IVolumeImageBuilder CreateIncrementalVolumeImageBuilder(VolumeImageBuilderParameters parameters, IVolumeImage previousVolumeImage)
        {
            var implementationDependentImage = (VolumeImage)previousVolumeImage;
            // Only these fields are copied for the incremental snapshot; Repository and
            // UsePreviousBuilder are consumed here and are not passed on.
            var snapshotBuilderParameters = new VolumeSnapshotBuilderParameters
            {
                AgentId = parameters.AgentId,
                Header = parameters.Header,
                AgentDisplayName = parameters.AgentDisplayName,
                EnableCompression = parameters.EnableCompression,
                EnableDedupe = parameters.EnableDedupe,
                EncryptionKeyId = parameters.EncryptionKeyId,
                ImageSize = parameters.ImageSize,
                ReplicationMode = parameters.ReplicationMode,
                TotalCapacity = parameters.TotalCapacity
            };

            // Uses the same reuse rule as the full builder; otherwise the new snapshot builder is
            // chained from the previous image's VolumeSnapshot.
            IImplementationDependentVolumeSnapshotBuilder builder = parameters.UsePreviousBuilder && parameters.Repository.RepositoryType != Common.Contracts.Repositories.RepositoryType.StagingArea ?
                _incompleteBuilderHolderService.Remove(parameters.Header.ReplayInfo.Id).Item1 as IImplementationDependentVolumeSnapshotBuilder :
                implementationDependentImage.VolumeSnapshot.CreateIncremental(snapshotBuilderParameters);
            var agentAssociation = new AgentAssociation { AgentDisplayName = parameters.AgentDisplayName, AgentId = parameters.AgentId };
            // If the VolumeImageBuilder constructor throws, the snapshot builder was never handed
            // over, so it is disposed here and the exception is rethrown with its stack intact.
            // The null check covers a held entry that failed the "as" cast.
            try
            {
                return new VolumeImageBuilder(_recoveryPointsStorage, parameters, agentAssociation, builder, _volumeImageFactory);
            }
            catch
            {
                if (builder != null)
                {
                    builder.Dispose();
                }
                throw;
            }
        }

        /// <summary>
        /// Direct-to-target has no reuse option: after the maintenance wait, the snapshot builder
        /// always comes from the repository.
        /// </summary>
        public IVolumeImageBuilderDirectToTarget CreateVolumeImageBuilderDirectToTarget(VolumeImageBuilderParametersDirectToTarget builderParameters)
        {
            _repositoriesMaintenanceManager.WaitAgentRepositoryMaintenanceFinished(builderParameters.AgentId);
            var agentAssociation = new AgentAssociation { AgentDisplayName = builderParameters.AgentDisplayName, AgentId = builderParameters.AgentId };
            IImplementationDependentVolumeSnapshotBuilderDirectToTarget volumeSnapshotBuilderDirectToTarget = builderParameters.Repository.CreateDirectToTargetVolumeSnapshotBuilder(builderParameters);

            return new VolumeImageBuilderDirectToTarget(_recoveryPointsStorage, builderParameters, agentAssociation, volumeSnapshotBuilderDirectToTarget, _volumeImageFactory);
        }

        /// <summary>
        /// The direct-to-target parameters go unchanged to the previous snapshot's
        /// CreateIncrementalDirectToTarget, with no copy and no maintenance wait. The snapshot
        /// builder is disposed if wrapping fails.
        /// </summary>
        public IVolumeImageBuilderDirectToTarget CreateIncrementalVolumeImageBuilderDirectToTarget(VolumeImageBuilderParametersDirectToTarget parameters, IVolumeImage previousVolumeImage)
        {
            var implementationDependentImage = (VolumeImage)previousVolumeImage;
            IImplementationDependentVolumeSnapshotBuilderDirectToTarget builder = implementationDependentImage.VolumeSnapshot.CreateIncrementalDirectToTarget(parameters);
            var agentAssociation = new AgentAssociation { AgentDisplayName = parameters.AgentDisplayName, AgentId = parameters.AgentId };
            try
            {
                return new VolumeImageBuilderDirectToTarget(_recoveryPointsStorage, parameters, agentAssociation, builder, _volumeImageFactory);
            }
            catch
            {
                if (builder != null)
                {
                    builder.Dispose();
                }
                throw;
            }
        }
        
        /// <summary>
        /// The repository must implement ICloudRepository; any other repository type raises
        /// InvalidOperationException before a snapshot builder is created.
        /// </summary>
        public ICloudVolumeImageBuilder CreateCloudVolumeImageBuilder(CloudVolumeImageBuilderParameters parameters)
        {
            ICloudRepository cloudRepository = parameters.Repository as ICloudRepository;
            if (cloudRepository == null)
            {
                String error = String.Format(System.Globalization.CultureInfo.InvariantCulture, "Failed to create Volume Image Builder. Specified repository is invalid");
                throw new InvalidOperationException(error);
            }

            IImplementationDependentCloudVolumeSnapshotBuilder builder = cloudRepository.CreateCloudVolumeSnapshotBuilder(parameters);

            var agentAssociation = new AgentAssociation { AgentDisplayName = parameters.AgentDisplayName, AgentId = parameters.AgentId };
            return new CloudVolumeImageBuilder(_recoveryPointsStorage, parameters, agentAssociation, builder, _volumeImageFactory);
        }
        
        /// <summary>
        /// Builds the snapshot builder through the same CreateCloudVolumeSnapshotBuilder call as
        /// the full cloud path, but disposes it if the CloudVolumeImageBuilder constructor throws.
        /// </summary>
        public ICloudVolumeImageBuilder CreateCloudIncrementalVolumeImageBuilder(CloudVolumeImageBuilderParameters parameters, IVolumeImage previousVolumeImage)
        {
            ICloudRepository cloudRepository = parameters.Repository as ICloudRepository;
            if (cloudRepository == null)
            {
                String error = String.Format(System.Globalization.CultureInfo.InvariantCulture, "Failed to create Volume Image Builder. Specified repository is invalid");
                throw new InvalidOperationException(error);
            }

            IImplementationDependentCloudVolumeSnapshotBuilder builder = cloudRepository.CreateCloudVolumeSnapshotBuilder(parameters);

            var agentAssociation = new AgentAssociation { AgentDisplayName = parameters.AgentDisplayName, AgentId = parameters.AgentId };
            try
            {
                return new CloudVolumeImageBuilder(_recoveryPointsStorage, parameters, agentAssociation, builder, _volumeImageFactory);
            }
            catch
            {
                if (builder != null)
                {
                    builder.Dispose();
                }
                throw;
            }
        }

        /// <summary>
        /// Delegates to the shared raw path with the staging-area flag set, which the repository
        /// receives in CreateVolumeSnapshotRawBuilder.
        /// </summary>
        public IVolumeImageRawBuilder CreateRawVolumeImageBuilderInStagingArea(VolumeImageBuilderParameters builderParameters)
        {
            return CreateNewRawVolumeImageInternal(builderParameters, true);
        }

        /// <summary>
        /// Same raw path with the staging-area flag cleared.
        /// </summary>
        public IVolumeImageRawBuilder CreateRawVolumeImageBuilder(VolumeImageBuilderParameters builderParameters)
        {
            return CreateNewRawVolumeImageInternal(builderParameters, false);
        }

        /// <summary>
        /// The repository type is checked before the maintenance wait, so a non-O3E repository
        /// fails at once instead of waiting first.
        /// </summary>
        public IO3EDirectVolumeImageBuilder CreateRawVolumeImageBuilderO3EDirectReplication(VolumeImageBuilderParameters builderParameters)
        {
            var o3eRepository = builderParameters.Repository as IO3ERepository;
            if (o3eRepository == null)
            {
                throw new InvalidOperationException("Method called for non-O3E repository");
            }

            _repositoriesMaintenanceManager.WaitAgentRepositoryMaintenanceFinished(builderParameters.AgentId);
            var agentAssociation = new AgentAssociation { AgentDisplayName = builderParameters.AgentDisplayName, AgentId = builderParameters.AgentId };
            IO3EOnlyDirectVolumeSnapshotRawBuilder snapshotRawBuilder = o3eRepository.CreateRawVolumeImageBuilderO3EDirectReplication(builderParameters);
            var rawBuilder = new O3EDirectVolumeImageBuilder(_recoveryPointsStorage, builderParameters, agentAssociation, snapshotRawBuilder, _volumeImageFactory);
            return rawBuilder;
        }

        /// <summary>
        /// Prefers the repository of the agent as currently known to the agents provider, and
        /// checks its locations before use. If the agent is unknown, or has no repository, it falls
        /// back to the repository in the parameters without that check.
        /// </summary>
        private IVolumeImageRawBuilder CreateNewRawVolumeImageInternal(VolumeImageBuilderParameters builderParameters, bool createInStagingArea)
        {
            IAgent agent;
            IRepository agentRepository = null;
            // AllKnownAgents is looked up by agent id; a miss leaves agentRepository null.
            if (_agentsProvider.AllKnownAgents.TryGetValue(builderParameters.AgentId, out agent))
            {
                agentRepository = agent.Repository;
            }

            if (agentRepository != null)
            {
                agentRepository.VerifyRepositoryLocations();
            }
            else
            {
                agentRepository = builderParameters.Repository;
            }

            _repositoriesMaintenanceManager.WaitAgentRepositoryMaintenanceFinished(builderParameters.AgentId);

            var agentAssociation = new AgentAssociation { AgentDisplayName = builderParameters.AgentDisplayName, AgentId = builderParameters.AgentId };
            IImplementationDependentVolumeSnapshotRawBuilder snapshotRawBuilder = agentRepository.CreateVolumeSnapshotRawBuilder(builderParameters, createInStagingArea);

            VolumeImageRawBuilder rawBuilder = null;

            // Two interfaces share the name IO3EBasedVolumeSnapshotRawBuilder in different
            // namespaces, so both are fully qualified. The O3E namespace one is tested first and
            // selects the DR builder, so a snapshot builder implementing both gets the DR variant.
            // Anything else gets the generic raw builder.
            if (snapshotRawBuilder is ImplementationDependent.O3E.IO3EBasedVolumeSnapshotRawBuilder)
            {
                rawBuilder = new ImplementationDependent.O3E.DR.VolumeImageRawBuilderO3EExtended(_recoveryPointsStorage, builderParameters, agentAssociation, snapshotRawBuilder, _volumeImageFactory);
            }
            else if (snapshotRawBuilder is ImplementationDependent.O3E.Phantom.IO3EBasedVolumeSnapshotRawBuilder)
            {
                rawBuilder = new ImplementationDependent.O3E.Phantom.VolumeImageRawBuilderO3EExtended(_recoveryPointsStorage, builderParameters, agentAssociation, snapshotRawBuilder, _volumeImageFactory);
            }
            else
            {
                rawBuilder = new VolumeImageRawBuilder(_recoveryPointsStorage, builderParameters, agentAssociation, snapshotRawBuilder, _volumeImageFactory);
            }
            return rawBuilder;
        }
    }
}
