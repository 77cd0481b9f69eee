using Replay.Common.Ioc;

namespace Replay.Core.Service
{
    /// <summary>
    /// The Core's services and the classes they are given; each part adds its own as they come into the build.
    /// host.AddService registers a service that the host starts; container.RegisterType a class that is only handed on.
    /// </summary>
    public static class CoreServices
    {
        public static void Register(ServiceHost.Implementation.Hosting.ServiceHost host, IContainer container)
        {
            // What the dependency injector hands every background job, the file system as jobs and validators use it, and the system calls.
            container.RegisterType(typeof(Replay.Common.Implementation.Utilities.RateCalculation.IRateCalculatorFactory), typeof(Replay.Common.Implementation.Utilities.RateCalculation.RateCalculatorFactory));
            container.RegisterType(typeof(Replay.Common.Implementation.Utilities.IOWrappers.IIOFacade), typeof(Replay.Common.Implementation.Utilities.IOWrappers.IOFacade));
            container.RegisterType(typeof(Replay.Common.Contracts.Win32Api.IWin32), typeof(Replay.Common.Implementation.Win32Api.Win32));
            container.RegisterType(typeof(Replay.Common.Contracts.Utilities.ProcessRunner.IProcessRunnerFactory), typeof(Replay.Common.Implementation.Utilities.ProcessRunner.ProcessRunnerFactory));
            container.RegisterType(typeof(Replay.Core.Contracts.Utilities.IDependencyInjector), typeof(Replay.Core.Implementation.Utilities.DependencyInjector));
            container.RegisterType(typeof(Replay.Core.Implementation.AutoReporting.IAutoReportRegister), typeof(Replay.Core.Implementation.AutoReporting.AutoReportRegister));
            container.RegisterSingleton(typeof(Replay.Core.Implementation.BackgroundJobs.BackgroundJobsOrganizer));
            // The transfer settings kept with the Core's configuration backups.
            host.AddService(typeof(Replay.Core.Implementation.Transfer.TransferBackupableService));
            // The trace logs that can be switched on for a while.
            host.AddService(typeof(Replay.Core.Implementation.Logging.LoggingService));
            // Readable texts of job and service errors.
            container.RegisterType(typeof(Replay.Core.Contracts.Diagnostics.IExceptionBeautifier), typeof(Replay.Core.Implementation.Diagnostics.ExceptionBeautifier));
            // The agents the Core knows and the agent events, one instance each for all their interfaces.
            container.RegisterSingleton(typeof(Replay.Core.Implementation.Agents.AgentsStorage));
            container.RegisterSingleton(typeof(Replay.Core.Implementation.Agents.AgentsServiceEvents));
            // The Core's own settings (display name, clean-stop tracking) and metadata (its id kept in the configuration).
            host.AddService(typeof(Replay.Core.Implementation.Cores.CoreSettingsService));
            container.RegisterSingleton(typeof(Replay.Core.Implementation.Metadata.CoreMetadataService));
            // This machine's common metadata, and the application components and volume groups read from a machine's metadata.
            container.RegisterType(typeof(Replay.Common.Contracts.Metadata.ICommonMetadataService), typeof(Replay.Core.Implementation.Metadata.CoreCommonMetadataService));
            // Agent helpers handed to the agents services, and the Foglight console links.
            container.RegisterType(typeof(Replay.Core.Contracts.Agents.IAgentDiagnosticsService), typeof(Replay.Core.Implementation.Agents.AgentDiagnosticsService));
            container.RegisterType(typeof(Replay.Core.Implementation.Agents.IAgentDisplayNameComposer), typeof(Replay.Core.Implementation.Agents.AgentDisplayNameComposer));
            container.RegisterType(typeof(Replay.Core.Implementation.Agents.IAgentNameSelector), typeof(Replay.Core.Implementation.Agents.AgentNameSelector));
            container.RegisterType(typeof(Replay.Core.Implementation.Agents.IAgentNotFoundExceptionFactory), typeof(Replay.Core.Implementation.Agents.AgentNotFoundExceptionFactory));
            container.RegisterType(typeof(Replay.Core.Implementation.Agents.IAgentsLocksProvider), typeof(Replay.Core.Implementation.Agents.AgentsLocksProvider));
            container.RegisterSingleton(typeof(Replay.Core.Implementation.Agents.AgentsValidationHelper));
            container.RegisterSingleton(typeof(Replay.Core.Implementation.Agents.Cache.AgentCacheService));
            container.RegisterType(typeof(Replay.Core.Implementation.Agents.IBatchProtectionPauseManager), typeof(Replay.Core.Implementation.Agents.BatchProtectionPauseManager));
            container.RegisterType(typeof(Replay.Core.Implementation.Agents.IAgentsMetadataHelper), typeof(Replay.Core.Implementation.Agents.AgentsMetadataHelper));
            container.RegisterType(typeof(Replay.Core.Implementation.Agents.IAgentJobsCanceler), typeof(Replay.Core.Implementation.Agents.AgentJobsCanceler));
            container.RegisterType(typeof(Replay.Core.Implementation.Agents.IAgentVolumesFiltrationHelper), typeof(Replay.Core.Implementation.Agents.AgentVolumesFiltrationHelper));
            // SQL Server and Exchange metadata read inside agentless virtual machines (mapped onto their volumes), and SQL connection tests.
            container.RegisterType(typeof(Replay.Core.Implementation.ApplicationSupport.IRemoteSqlMetadataService), typeof(Replay.Core.Implementation.ApplicationSupport.RemoteSqlMetadataService));
            container.RegisterType(typeof(Replay.Core.Implementation.ApplicationSupport.IRemoteExchangeMetadataService), typeof(Replay.Core.Implementation.ApplicationSupport.RemoteExchangeMetadataService));
            container.RegisterType(typeof(Replay.Core.Implementation.ApplicationSupport.IRemoteVolumeMetadataService), typeof(Replay.Core.Implementation.ApplicationSupport.RemoteVolumeMetadataService));
            host.AddService(typeof(Replay.Core.Implementation.Foglight.FoglightService));
            // The status summary and dashboards (Core home, system info, events, failed services, per-machine dashboard).
            host.AddService(typeof(Replay.Core.Implementation.StatusSummary.StatusSummaryService));
            // The call-home settings embedded in exported virtual machines, and the answer to their calls.
            container.RegisterType(typeof(Replay.Agent.Contracts.CoreCallback.ICoreCallbackServiceConfigurationFactory), typeof(Replay.Core.Implementation.CoreCallback.CoreCallbackServiceConfigurationFactory));
            container.RegisterType(typeof(Replay.Core.Contracts.CoreCallback.ICoreCallbackService), typeof(Replay.Core.Implementation.CoreCallback.CoreCallbackService));
            // Which operating systems each kind of machine may run.
            container.RegisterType(typeof(Replay.Core.Contracts.Agents.ICompatibleOperatingSystemsProvider), typeof(Replay.Core.Implementation.Agents.CompatibleOperatingSystemsProvider));
            // Cache item policies that refresh metadata entries when they fall due.
            container.RegisterType(typeof(Replay.Common.Contracts.Cache.IPolicyFactory), typeof(Replay.Common.Implementation.Cache.PolicyFactory));
            container.RegisterType(typeof(Replay.Common.Contracts.Cache.IMonitorFactory), typeof(Replay.Common.Implementation.Cache.MonitorFactory));
            // Authenticated clients to remote Cores (replication).
            container.RegisterType(typeof(Replay.Core.Implementation.Cores.ICoreClientFactory), typeof(Replay.Core.Implementation.Cores.CoreClientFactory));
            container.RegisterType(typeof(Replay.Core.Client.ICoreClientFactory), typeof(Replay.Core.Client.UnreachableCoreClientFactory));
            // Agent and Core metadata kept in memory and refreshed when it falls due, forced refreshes, agent connectivity checks.
            host.AddService(typeof(Replay.Core.Implementation.Metadata.Cache.MetadataCacheService));
            // The Core's metadata as the common parts read it (through the metadata cache).
            container.RegisterType(typeof(Replay.Common.Contracts.Metadata.IMetadataCacheServiceAdapter), typeof(Replay.Core.Implementation.Metadata.MetadataCacheServiceAdapter));
            // Clients of the agents (by kind of machine) over the agent software's REST client (stand-in: stubs/AgentClient),
            // and the agent objects made from their stored protection settings.
            container.RegisterType(typeof(Replay.Agent.Client.IAgentClientFactory), typeof(Replay.Agent.Client.AgentClientFactory));
            container.RegisterType(typeof(Replay.Core.Implementation.Agents.IAgentClientFactory), typeof(Replay.Core.Implementation.Agents.AgentClientFactory));
            container.RegisterType(typeof(Replay.Core.Implementation.Agents.IAgentFactory), typeof(Replay.Core.Implementation.Agents.AgentFactory));
            // Connecting to and pairing with an agent (and repairing the pairing), with the reader of the agent service's state it uses.
            container.RegisterSingleton(typeof(Replay.Core.Implementation.Agents.AgentsConnectionHelper));
            container.RegisterType(typeof(Replay.Core.Implementation.PushInstall.IAgentServiceStateSelector), typeof(Replay.Core.Implementation.PushInstall.AgentServiceStateSelector));
            // The configurators of each machine's settings (the edition-limited ones) and the controller every agent
            // reads and writes its settings through; the checks of a machine's export settings.
            container.RegisterType(typeof(Replay.Core.Implementation.Export.Validation.IAgentExportConfiguratorValidationHelper), typeof(Replay.Core.Implementation.Export.Validation.AgentExportConfiguratorValidationHelper));
            container.RegisterType(typeof(Replay.Core.Implementation.Agents.Configuration.IAgentConfiguratorsFactory), typeof(Replay.Core.Implementation.Agents.Configuration.LimitedAgentConfiguratorsFactory));
            container.RegisterType(typeof(Replay.Core.Implementation.Agents.Configuration.IAgentConfigurationControllerFactory), typeof(Replay.Core.Implementation.Agents.Configuration.AgentConfigurationControllerFactory));
            // The replicated machines (add, failover, failback; their incoming replication sessions); CoreCallbackService takes it.
            host.AddService(typeof(Replay.Core.Implementation.Agents.ReplicatedAgentsService));
            // The agents service (one instance for IAgentsService and IAgentsServiceImplementation): loads the stored machines
            // into the agents storage at the start; adds, repairs, renames, re-tags, removes machines; their connection settings
            // and VSS writers. And the cluster agents service (protect a cluster and its nodes, convert a node, remove them).
            host.AddService(typeof(Replay.Core.Implementation.Agents.AgentsService));
            host.AddService(typeof(Replay.Core.Implementation.Clusters.ClusterAgentsService));
            // The groups of machines (kept in the configuration; an attached archive's backup group among them).
            host.AddService(typeof(Replay.Core.Implementation.Agents.Groups.AgentsGroupsStorage));
            container.RegisterSingleton(typeof(Replay.Core.Implementation.Agents.Groups.AgentsGroupsService));
            // The choice of machines and groups of the summary/job/nostalgia reports.
            container.RegisterType(typeof(Replay.Core.Implementation.Reporting.Commands.Accessories.IAgentsReportsHelper), typeof(Replay.Core.Implementation.Reporting.Commands.Accessories.AgentsReportsHelper));
            // What this Core keeps of a machine replicated from a master Core (its master, kind, repository, the metadata sent),
            // for the replicated and failover agents loaded at the start.
            container.RegisterType(typeof(Replay.Core.Implementation.Agents.ISlaveCoreAgentFactory), typeof(Replay.Core.Implementation.Agents.SlaveCoreAgentFactory));
            // The settings of saving the Core state on a schedule.
            host.AddService(typeof(Replay.Core.Implementation.PersistCoreState.PersistCoreStateService));
            // The schedule of saving the Core state (a default entry on a fresh configuration).
            host.AddService(typeof(Replay.Core.Implementation.PersistCoreState.Scheduling.ScheduledPersistCoreStateService));
            // The saved Core states in the Core's database (written by the scheduled job, read by the summary reports).
            host.AddService(typeof(Replay.Core.Implementation.PersistCoreState.CoreStateStorageService));

            // Repositories (repository service events shared by their raiser and listeners, repository state checks,
            // temporary local accounts for Replay Engine mounts).
            container.RegisterSingleton(typeof(Replay.Core.Implementation.Repositories.RepositoryServiceEventsMediator));
            container.RegisterType(typeof(Replay.Core.Implementation.Repositories.IRepositoryJobHelper), typeof(Replay.Core.Implementation.Repositories.RepositoryJobHelper));
            // The nightly deferred delete of each DVM repository (registered with the nightly jobs).
            host.AddService(typeof(Replay.Core.Implementation.Repositories.RepositoriesNightlyJobsService));
            // The pool of repositories the Core knows (one instance for IRepositoriesStorage and IRepositoriesProvider).
            container.RegisterSingleton(typeof(Replay.Core.Implementation.Repositories.RepositoriesStorage));
            // Which repositories are being mounted/maintained (one instance: the transfer queue and repository services wait on it).
            container.RegisterSingleton(typeof(Replay.Core.Implementation.Repositories.RepositoriesMaintenanceManager));
            container.RegisterType(typeof(Replay.Core.Implementation.Repositories.IDvmRepositoryConfigurationReaderWriter), typeof(Replay.Core.Implementation.Repositories.DvmRepositoryConfigurationReaderWriter));
            // The check of key names replicated from another Core.
            container.RegisterType(typeof(Replay.Core.Implementation.Encryption.IReplicatedKeyNamesValidator), typeof(Replay.Core.Implementation.Encryption.ReplicatedKeyNamesValidator));
            // Encryption keys (create, lock/unlock, export/import, status changes on agent failover/delete), within the edition's key limit.
            host.AddService(typeof(Replay.Core.Implementation.Encryption.LimitedEncryptionKeyService));
            container.RegisterType(typeof(Replay.Core.Contracts.Repositories.IRepositoryStateChecker), typeof(Replay.Core.Implementation.Repositories.RepositoryStateChecker));
            container.RegisterType(typeof(Replay.Core.Contracts.EphemeralAccounts.IEphemeralAccountsService), typeof(Replay.Core.Implementation.ReplayEngine.EphemeralAccountsService));
            container.RegisterType(typeof(Replay.Core.Implementation.ReplayEngine.IReplayEngineSocketServer), typeof(Replay.Core.Implementation.ReplayEngine.ReplayEngineSocketServer));
            // The Replay Engine (volume images served to mounting drivers): its connection handlers, the Windows
            // authentication of its clients (a stand-in that refuses every client: no SSPI on Mono) and the service itself.
            container.RegisterType(typeof(Replay.Common.Contracts.Sockets.ISocketConnectionHandlerFactory), typeof(Replay.Core.Implementation.ReplayEngine.ReplayEngineSocketConnectionHandlerFactory));
            container.RegisterType(typeof(Replay.Core.Contracts.Sspi.ISspiFactory), typeof(Replay.Core.NativeWrapper.Sspi.SspiFactory));
            host.AddService(typeof(Replay.Core.Implementation.ReplayEngine.ReplayEngineService));
            // The dedupe volume engine (one per process, it keeps the mounted volumes), its performance-logging settings,
            // repository file system caches, version delete helpers and staging areas.
            container.RegisterSingleton(typeof(Replay.Core.Implementation.DedupeVolumeManager.DedupeVolumeManager));
            host.AddService(typeof(Replay.Core.Implementation.DedupeVolumeManager.DvmPerformanceLoggingService));
            container.RegisterType(typeof(Replay.Core.Contracts.Repositories.Caching.IRepositoryFileSystemCachingService), typeof(Replay.Core.Implementation.Repositories.Caching.RepositoryFileSystemCachingService));
            container.RegisterType(typeof(Replay.Core.Implementation.Repositories.FileAbstraction.IRepositoryFileSystemObjectFactory), typeof(Replay.Core.Implementation.Repositories.FileAbstraction.RepositoryFileSystemObjectFactory));
            container.RegisterType(typeof(Replay.Core.Implementation.DeferredDelete.Contracts.IFileVersionDeleteHelperFactory), typeof(Replay.Core.Implementation.DeferredDelete.Implementation.FileVersionDeleteHelperFactory));
            // The background deleters of each DVM repository's queued file versions.
            container.RegisterType(typeof(Replay.Core.Implementation.DeferredDelete.Contracts.IRepositoryCleanerFactory), typeof(Replay.Core.Implementation.DeferredDelete.Implementation.RepositoryCleanerFactory));
            container.RegisterType(typeof(Replay.Core.Implementation.DeferredDelete.Contracts.IRpfsFilesDeletionQueueFactory), typeof(Replay.Core.Implementation.DeferredDelete.Implementation.RpfsFilesDeletionQueueFactory));
            container.RegisterType(typeof(Replay.Core.Implementation.Repositories.FileAbstraction.IStagingAreaStorageFactory), typeof(Replay.Core.Implementation.Repositories.FileAbstraction.StagingAreaStorageFactory));
            container.RegisterType(typeof(Replay.Core.Implementation.RecoveryPoints.IStagingAreaFactory), typeof(Replay.Core.Implementation.Repositories.StagingAreaFactory));
            // Free space of repository locations (the DVM repository service and its checks take it).
            container.RegisterType(typeof(Replay.Core.Implementation.Utilities.Storage.IFreeSpaceRetrieverFactory), typeof(Replay.Core.Implementation.Utilities.Storage.FreeSpaceRetrieverFactory));
            // The checks of repository specifications (paths, shares, sizes, caching policies) handed to the DVM repositories.
            container.RegisterType(typeof(Replay.Core.Implementation.Repositories.IRepositoryServiceValidationHelper), typeof(Replay.Core.Implementation.Repositories.RepositoryServiceValidationHelper));
            // The index files of file versions (their entries maps, the index managers), the mergers of file versions, the
            // DVM repositories and their service (with the edition's limits); the helpers of archive-based snapshots.
            container.RegisterType(typeof(Implementation.BackupStorage.IBackupBasedVolumeSnapshotHelperFactory), typeof(Implementation.BackupStorage.BackupBasedVolumeSnapshotHelperFactory));
            host.AddService(typeof(Implementation.Repositories.FileAbstraction.Indexes.IndexEntriesMapService));
            container.RegisterType(typeof(Implementation.Repositories.FileAbstraction.Indexes.IFileVersionIndexManagerFactory), typeof(Implementation.Repositories.FileAbstraction.Indexes.FileVersionIndexManagerFactory));
            container.RegisterType(typeof(Implementation.Repositories.IFileVersionMergerFactory), typeof(Implementation.Repositories.FileVersionMergerFactory));
            container.RegisterType(typeof(Implementation.Repositories.IDvmRepositoryFactory), typeof(Implementation.Repositories.DvmRepositoryFactory));
            host.AddService(typeof(Implementation.Repositories.LimitedDvmRepositoryService));
            // The pool of Phantom storage servers as the restart/stop-activity jobs of a server read it (the same instance as
            // its IO3EServerStorage).
            container.RegisterType(typeof(Core.Contracts.O3E.Phantom.ServerManagement.IO3EServerProvider), typeof(Implementation.O3E.Phantom.ServerManagement.O3EServerStorage));
            // The volume images of recovery points, and the local mounts of them.
            container.RegisterType(typeof(Contracts.RecoveryPoints.IVolumeImageFactory), typeof(Implementation.RecoveryPoints.VolumeImageFactory));
            container.RegisterType(typeof(Implementation.Mounts.ILocalMountFactory), typeof(Implementation.Mounts.LocalMountFactory));

            // O3E (pooled record buffers, unmanaged packet memory, direct replication connections)
            container.RegisterType(typeof(Core.Contracts.Buffers.IBufferService), typeof(Implementation.Buffers.BufferService));
            container.RegisterType(typeof(Common.Containers.Contracts.Memory.IMemoryAllocator), typeof(Common.Containers.Implementation.Memory.MemoryAllocator));
            container.RegisterType(typeof(Core.Contracts.O3E.Phantom.IIncompleteBuilderHolderService), typeof(Implementation.O3E.Phantom.VolumeSnapshot.IncompleteBuilderHolderService));
            container.RegisterType(typeof(Common.Implementation.HashAlgorithms.IHashAlgorithmsFactory), typeof(Common.Implementation.HashAlgorithms.HashAlgorithmsFactory));
            container.RegisterType(typeof(Implementation.O3E.Phantom.DirectReplication.IO3EMasterConnectionFactory), typeof(Implementation.O3E.Phantom.DirectReplication.O3EMasterConnectionFactory));
            container.RegisterType(typeof(Implementation.O3E.Phantom.DirectReplication.IO3ESlaveConnectionFactory), typeof(Implementation.O3E.Phantom.DirectReplication.O3ESlaveConnectionFactory));
            // Storage servers (their pool, the server objects, their status observers, the back-end service managers,
            // the Windows privilege checks of deployment).
            container.RegisterType(typeof(Core.Contracts.O3E.Phantom.ServerManagement.IO3EServerStorage), typeof(Implementation.O3E.Phantom.ServerManagement.O3EServerStorage));
            container.RegisterType(typeof(Core.Contracts.O3E.Phantom.ServerManagement.IO3EServerFactory), typeof(Implementation.O3E.Phantom.ServerManagement.O3EServerFactory));
            container.RegisterType(typeof(Implementation.O3E.Phantom.IO3EServerStatusObserverFactory), typeof(Implementation.O3E.Phantom.O3EServerStatusObserverFactory));
            container.RegisterType(typeof(Implementation.O3E.Phantom.IO3EBackEndSettingsServiceFactory), typeof(Implementation.O3E.Phantom.O3EBackEndSettingsServiceFactory));
            container.RegisterType(typeof(Implementation.O3E.Phantom.O3EServiceDeployment.IWindowsPrivilegesChecker), typeof(Implementation.O3E.Phantom.O3EServiceDeployment.WindowsPrivilegesChecker));
            // The local metadata cache of each repository (snapshot descriptions, headers, specifications).
            container.RegisterType(typeof(Core.Contracts.O3E.Phantom.MetadataCaching.IO3EMetadataCachingServiceFactory), typeof(Implementation.O3E.Phantom.MetadataCaching.O3EMetadataCachingServiceFactory));
            // The snapshot registry of an O3E repository, the readers of its record files, the integrity checks of its snapshots.
            container.RegisterType(typeof(Core.Contracts.O3E.IO3EVolumeSnapshotRegistryFactory), typeof(Implementation.O3E.O3EVolumeSnapshotRegistryFactory));
            container.RegisterType(typeof(Implementation.O3E.IO3ERecordsProducerFactory), typeof(Implementation.O3E.O3ERecordsProducerFactory));
            container.RegisterType(typeof(Implementation.O3E.IVolumeSnapshotIntegrityCheckerFactory), typeof(Implementation.O3E.VolumeSnapshotIntegrityCheckerFactory));
            // The storage server objects of the O3E repositories (their service needs the repositories provider and the
            // sessions factory first; it is not started yet).
            container.RegisterType(typeof(Core.Contracts.O3E.ServerManagement.IO3EServerFactory), typeof(Implementation.O3E.ServerManagement.O3EServerFactory));
            // The snapshot builders of the O3E repositories and the repository objects themselves.
            container.RegisterType(typeof(Core.Contracts.O3E.VolumeSnapshot.IO3EVolumeSnapshotBuilderFactory), typeof(Implementation.O3E.VolumeSnapshot.O3EVolumeSnapshotBuilderFactory));
            container.RegisterType(typeof(Core.Contracts.O3E.IO3ERepositoryFactory), typeof(Implementation.O3E.O3ERepositoryFactory));
            // The storage servers of the O3E repositories: their sessions (stubs/O3EClient stands in for the client
            // library), their pool, their status observers, and the service that keeps them.
            container.RegisterType(typeof(Common.O3E.Contracts.Storage.IO3ESessionFactory), typeof(Common.O3E.Implementation.O3ESessionFactory));
            container.RegisterType(typeof(Core.Contracts.O3E.ServerManagement.IO3EServerStorage), typeof(Implementation.O3E.ServerManagement.O3EServerStorage));
            container.RegisterType(typeof(Implementation.O3E.IO3EServerStatusObserverFactory), typeof(Implementation.O3E.O3EServerStatusObserverFactory));
            host.AddService(typeof(Implementation.O3E.ServerManagement.O3EServerService));
            // The same for the Phantom O3E storage servers (stubs/O3EClient/Phantom stands in for their client library's sessions).
            container.RegisterType(typeof(Common.O3E.Phantom.Contracts.Storage.IO3ESessionFactory), typeof(Common.O3E.Phantom.Implementation.O3ESessionFactory));
            host.AddService(typeof(Implementation.O3E.Phantom.ServerManagement.O3EServerService));
            // Tiering: the workers that relocate outdated recovery points to an O3E repository.
            container.RegisterType(typeof(Core.Contracts.O3E.Relocating.IVolumeRelocationWorkerFactory), typeof(Implementation.O3E.Relocating.VolumeRelocationWorkerFactory));
            // The Phantom records producer and snapshot integrity checks, and the workers that migrate an agent's recovery
            // points from DVM to an O3E repository.
            container.RegisterType(typeof(Implementation.O3E.Phantom.IO3ERecordsProducerFactory), typeof(Implementation.O3E.Phantom.O3ERecordsProducerFactory));
            container.RegisterType(typeof(Implementation.O3E.Phantom.IVolumeSnapshotIntegrityCheckerFactory), typeof(Implementation.O3E.Phantom.VolumeSnapshotIntegrityCheckerFactory));
            container.RegisterType(typeof(Core.Contracts.O3E.Phantom.Migration.IAgentMigrationWorkerFactory), typeof(Implementation.O3E.Phantom.Migration.AgentMigrationWorkerFactory));
            container.RegisterSingleton(typeof(Implementation.O3E.Phantom.Migration.AgentMigrationRegister));
            host.AddService(typeof(Implementation.O3E.Phantom.Migration.AgentMigrationService));
            // The Phantom O3E repositories: their snapshot registries and builders, the repository objects, the service
            // that keeps them, and the sessions that deploy the storage server on a Windows or Linux host; and the service of
            // the plain O3E repositories (the edition's limits kept in force by LimitedO3ERepositoryService).
            container.RegisterType(typeof(Core.Contracts.O3E.Phantom.IO3EVolumeSnapshotRegistryFactory), typeof(Implementation.O3E.Phantom.O3EVolumeSnapshotRegistryFactory));
            container.RegisterType(typeof(Core.Contracts.O3E.Phantom.VolumeSnapshot.IO3EVolumeSnapshotBuilderFactory), typeof(Implementation.O3E.Phantom.VolumeSnapshot.O3EVolumeSnapshotBuilderFactory));
            container.RegisterType(typeof(Core.Contracts.O3E.Phantom.IO3ERepositoryFactory), typeof(Implementation.O3E.Phantom.O3ERepositoryFactory));
            host.AddService(typeof(Implementation.O3E.Phantom.O3ERepositoryService));
            container.RegisterType(typeof(Core.Contracts.O3E.Phantom.O3EServiceDeployment.IO3EServiceDeploySessionsManager), typeof(Implementation.O3E.Phantom.O3EServiceDeployment.O3EServiceDeploySessionsManager));
            container.RegisterType(typeof(Core.Contracts.O3E.MetadataCaching.IO3EMetadataCachingServiceFactory), typeof(Implementation.O3E.MetadataCaching.O3EMetadataCachingServiceFactory));
            host.AddService(typeof(Implementation.Repositories.LimitedO3ERepositoryService));

            // Recovery points (retention timeline, mountability checks)
            container.RegisterType(typeof(Contracts.Rollup.IRecoveryPointsTimelineHelper), typeof(Implementation.Rollup.RecoveryPointsTimelineHelper));
            container.RegisterType(typeof(Contracts.RecoveryPoints.IFileSystemCompatibilityValidator), typeof(Implementation.Mounts.FileSystemCompatibilityValidator));
            container.RegisterType(typeof(Contracts.Mounts.IVolumeImageMountabilityValidator), typeof(Implementation.Mounts.VolumeImageMountabilityValidator));
            container.RegisterSingleton(typeof(Implementation.FileSearch.FileSearchService));
            container.RegisterType(typeof(Implementation.Rollup.IRollupHelper), typeof(Implementation.Rollup.RollupHelper));
            container.RegisterType(typeof(Contracts.Rollup.IRollupLogger), typeof(Implementation.Rollup.RollupLogger));
            container.RegisterType(typeof(Contracts.Rollup.IVolumeImagesChainsBuilder), typeof(Implementation.Rollup.VolumeImagesChainsBuilder));
            container.RegisterType(typeof(Implementation.RecoveryPoints.IRecoveryPointLockedKeysSelector), typeof(Implementation.RecoveryPoints.RecoveryPointLockedKeysSelector));
            container.RegisterType(typeof(Contracts.RecoveryPoints.IAgentsRecoveryPointsProvider), typeof(Implementation.RecoveryPoints.AgentsRecoveryPointsProvider));
            container.RegisterType(typeof(Contracts.Rollup.IRetentionPolicyRangeValidator), typeof(Implementation.Rollup.RetentionPolicyRangeValidator));
            container.RegisterType(typeof(Contracts.Mounts.IMountVerificationService), typeof(Implementation.Mounts.MountVerificationService));
            // The recovery point catalog (one instance for the Core) and the factory of its recovery points.
            container.RegisterType(typeof(Implementation.RecoveryPoints.IRecoveryPointsFactory), typeof(Implementation.RecoveryPoints.RecoveryPointsFactory));
            container.RegisterSingleton(typeof(Implementation.RecoveryPoints.RecoveryPointsStorage));
            // The nightly check's narrowing of check targets.
            container.RegisterType(typeof(Implementation.RecoveryPoints.IRecoveryPointsCheckHelper), typeof(Implementation.RecoveryPoints.RecoveryPointsCheckHelper));
            // The mounts of volume images that the database checks (Exchange, SQL) open and close.
            container.RegisterType(typeof(Implementation.DatabaseChecks.ICheckJobHelperFactory), typeof(Implementation.DatabaseChecks.CheckJobHelperFactory));
            // The builders of volume images (backups, imports), the selection of complete recovery points, the plan of
            // repository optimisation, the merger of rolled-up volume images.
            container.RegisterType(typeof(Contracts.RecoveryPoints.IVolumeImageBuilderFactory), typeof(Implementation.RecoveryPoints.VolumeImageBuilderFactory));
            container.RegisterType(typeof(Contracts.RecoveryPoints.ICompleteRecoveryPointsSelector), typeof(Implementation.RecoveryPoints.CompleteRecoveryPointsSelector));
            container.RegisterType(typeof(Implementation.RecoveryPoints.RepositoryOptimization.IOptimizationPlanBuilder), typeof(Implementation.RecoveryPoints.RepositoryOptimization.OptimizationPlanBuilder));
            container.RegisterType(typeof(Contracts.RecoveryPoints.ImplementationDependent.IVolumeImagesMerger), typeof(Implementation.Rollup.VolumeImagesMerger));
            // Deleters of volume images, the check of volume images (read checks, chain checks), the loaders of the recovery
            // point catalog, the storage metadata of recovery points, the snapshot mergers (the factory is internal to its assembly),
            // the rollup planners/executors, the repository optimisation.
            container.RegisterType(typeof(Implementation.RecoveryPoints.IVolumeImageDeleterFactory), typeof(Implementation.RecoveryPoints.VolumeImageDeleterFactory));
            container.RegisterType(typeof(Implementation.RecoveryPoints.Checks.IVolumeImageChecker), typeof(Implementation.RecoveryPoints.Checks.VolumeImageChecker));
            container.RegisterType(typeof(Implementation.RecoveryPoints.Checks.ReferenceCounting.IReferenceCountStorageFactory), typeof(Implementation.RecoveryPoints.Checks.ReferenceCounting.ReferenceCountStorageFactory));
            container.RegisterType(typeof(Contracts.RecoveryPoints.IRecoveryPointsLoaderFactory), typeof(Implementation.RecoveryPoints.RecoveryPointsLoaderFactory));
            container.RegisterType(typeof(Contracts.RecoveryPoints.IRecoveryPointStorageMetadataFactory), typeof(Implementation.RecoveryPoints.RecoveryPointStorageMetadataFactory));
            container.RegisterType(typeof(Implementation.Rollup.IVolumeSnapshotMergerFactory), typeof(Implementation.Rollup.IVolumeSnapshotMergerFactory).Assembly.GetType("Replay.Core.Implementation.Rollup.VolumeSnapshotMergerFactory", true));
            container.RegisterType(typeof(Contracts.Rollup.IRollupFactory), typeof(Implementation.Rollup.RollupFactory));
            container.RegisterType(typeof(Implementation.RecoveryPoints.RepositoryOptimization.IRepositoryOptimizationManager), typeof(Implementation.RecoveryPoints.RepositoryOptimization.RepositoryOptimizationManager));
            // The local mounts of recovery points, the recovery point service (deletes, checks, catalog events) and the retention
            // policy with its nightly rollup (the limited one keeps the edition's limits on retention in force).
            host.AddService(typeof(Implementation.Mounts.LocalMountService));
            host.AddService(typeof(Implementation.RecoveryPoints.RecoveryPointsService));
            host.AddService(typeof(Implementation.Rollup.LimitedRollupService));
            // The mounts of this Core's recovery points by other machines (tracked through the Replay Engine's connections).
            host.AddService(typeof(Implementation.Mounts.RemoteMountService));
            // The virtual disk driver's client (a stand-in: the Windows driver can't be had here, so nothing mounts through it).
            container.RegisterType(typeof(Common.Contracts.VirtualDiskDriver.IVirtualDiskDriverService), typeof(Common.Implementation.VirtualDiskDriver.VirtualDiskDriverService));
            // VSphere (ESXi/vCenter connections, the virtual disk library)
            container.RegisterType(typeof(Common.Contracts.Virtualization.VddkApi.IVddkApiFactory), typeof(Common.VddkApi.Implementation.VddkApiFactory));
            container.RegisterType(typeof(Common.Implementation.Virtualization.VSphereApi.IEsxServerFactory), typeof(Common.Implementation.Virtualization.VSphereApi.EsxServerFactory));
            container.RegisterType(typeof(Common.Implementation.Virtualization.Vmdk.IVmdkVirtualDiskFactory), typeof(Common.Implementation.Virtualization.Vmdk.VmdkVirtualDiskFactory));
            container.RegisterType(typeof(Contracts.VSphere.IEsxAgentsService), typeof(Implementation.VSphere.EsxAgentsService));
            container.RegisterType(typeof(Common.Implementation.Virtualization.VSphereApi.IVimServiceFactory), typeof(Common.Implementation.Virtualization.VSphereApi.VimServiceFactory));
            container.RegisterType(typeof(Common.Implementation.Virtualization.VSphereApi.IEsxConnectionFactory), typeof(Common.Implementation.Virtualization.VSphereApi.EsxConnectionFactory));
            container.RegisterType(typeof(Common.Implementation.Virtualization.ESXi.Configuring.IEsxConnectionConfigurationService), typeof(Common.Implementation.Virtualization.ESXi.Configuring.EsxConnectionConfigurationService));
            container.RegisterType(typeof(Contracts.VSphere.MetadataCaching.IVSphereMetadataCachingService), typeof(Implementation.VSphere.MetadataCaching.VSphereMetadataCachingService));
            container.RegisterType(typeof(Implementation.VSphere.DiskVolumes.IEsxVirtualDiskReaderWriterFactory), typeof(Implementation.VSphere.DiskVolumes.EsxVirtualDiskReaderWriterFactory));
            host.AddService(typeof(Implementation.VSphere.VSphereService));
            // Transfer, archive and rollback (the archive's on-disk hash, the hashes of transferred blocks)
            container.RegisterType(typeof(Implementation.Backup.DiskHash.Factories.IArchiveHashFactory), typeof(Implementation.Backup.DiskHash.Factories.ArchiveHashFactory));
            container.RegisterType(typeof(Implementation.Backup.DiskHash.Factories.IHashIndexFactory<>), typeof(Implementation.Backup.DiskHash.Factories.HashIndexFactory<>));
            container.RegisterType(typeof(Implementation.Backup.DiskHash.Factories.IDataWriterFactory<,>), typeof(Implementation.Backup.DiskHash.Factories.DataWriterFactory<,>));
            container.RegisterType(typeof(Implementation.Backup.ICircularBufferFactory), typeof(Implementation.Backup.CircularBufferFactory));
            container.RegisterType(typeof(Common.Contracts.Hash.IHashCalculator), typeof(Common.Implementation.Hash.Md5HashCalculator));
            container.RegisterType(typeof(Contracts.Transfer.IIncompatibleProductsProvider), typeof(Implementation.Transfer.IncompatibleProductsProvider));
            container.RegisterType(typeof(Implementation.Backup.Writer.IDataBlockCacheFactory), typeof(Implementation.Backup.DataBlockCacheFactory));
            container.RegisterType(typeof(Implementation.Transfer.IConfigReadingHelperFactory), typeof(Implementation.Transfer.ConfigReadingHelperFactory));
            container.RegisterType(typeof(Implementation.Rollback.IRemountDatabasesService), typeof(Implementation.Rollback.RemountDatabasesService));
            // Archives on tape: the tape backup server's client and its catalogue of sessions on tape (stand-ins: no tape backup
            // server can be had here).
            container.RegisterType(typeof(Common.Contracts.NetVaultClient.INetVaultService), typeof(Common.Implementation.Tapes.TapeBackupServerClient));
            container.RegisterType(typeof(Contracts.Tapes.ITapeBackupService), typeof(Implementation.Tapes.TapeBackupService));
            // The rollback service (restores of recovery points to machines and recovery consoles).
            host.AddService(typeof(Implementation.Rollback.RollbackService));
            // What the restore jobs use: the volume/disk mapping and checks of a restore, the changed-blocks restore
            // of a volume, and the databases to dismount and remount around it.
            container.RegisterType(typeof(Implementation.Rollback.IRollbackJobHelper), typeof(Implementation.Rollback.RollbackJobHelper));
            container.RegisterType(typeof(Implementation.Rollback.IDeltaRollbackHelper), typeof(Implementation.Rollback.DeltaRollbackHelper));
            container.RegisterType(typeof(Implementation.Rollback.IRemountDatabasesBuilder), typeof(Implementation.Rollback.RemountDatabasesBuilder));
            // The transfer queue's helpers (promotion of a queued transfer, request conversion, event details) and
            // the scheduled transfers' request factory.
            container.RegisterType(typeof(Implementation.Transfer.Queuing.Contracts.IPromotingStateMachine), typeof(Implementation.Transfer.Queuing.Implementation.PromotingStateMachine));
            container.RegisterType(typeof(Implementation.Transfer.Queuing.Contracts.ITransferRequestConverter), typeof(Implementation.Transfer.Queuing.Implementation.TransferRequestConverter));
            container.RegisterType(typeof(Implementation.Transfer.Queuing.Contracts.ITransferRequestEventDetailInfoSelector), typeof(Implementation.Transfer.Queuing.Implementation.TransferRequestEventDetailInfoSelector));
            container.RegisterType(typeof(Implementation.Transfer.Scheduling.Planning.Contracts.ITransferRequestsFactory), typeof(Implementation.Transfer.Scheduling.Planning.Implementation.TransferRequestsFactory));
            // What the volume transfers use: the agent's transfer client of a machine (Hyper-V VM and cluster clients
            // included), the requests of a volume's blocks, the connections to the agents' block data ports and their
            // readers, and the checks of a transfer request.
            container.RegisterType(typeof(Implementation.Transfer.ITransferAgentClientSelector), typeof(Implementation.Transfer.TransferAgentClientSelector));
            container.RegisterType(typeof(Implementation.Transfer.IVolumeDataIORequestGeneratorService), typeof(Implementation.Transfer.VolumeDataIORequestGeneratorService));
            container.RegisterType(typeof(Implementation.Transfer.IVolumeTransferDataConnectionFactory), typeof(Implementation.Transfer.VolumeTransferDataConnectionFactory));
            container.RegisterType(typeof(Implementation.Transfer.IVolumeDataReaderStreamFactory), typeof(Implementation.Transfer.VolumeDataReaderStreamFactory));
            container.RegisterType(typeof(Implementation.Transfer.IVolumeDataReaderService), typeof(Implementation.Transfer.VolumeDataReaderService));
            container.RegisterType(typeof(Implementation.Transfer.Validation.Contracts.ITransferRequestValidatorFactory), typeof(Implementation.Transfer.Validation.Implementation.TransferRequestValidatorFactory));
            // The transfer queue's promoter, the plans of the protection schedules, the agenda of next snapshots and the
            // requester of transfers; the transfer queue (with the edition's limits), the transfer scheduler and the transfers communicator.
            container.RegisterType(typeof(Implementation.Transfer.Queuing.Contracts.IQueueEntryPromoter), typeof(Implementation.Transfer.Queuing.Implementation.QueueEntryPromoter));
            container.RegisterType(typeof(Implementation.Transfer.Scheduling.Planning.Contracts.IPlansFactory), typeof(Implementation.Transfer.Scheduling.Planning.Implementation.PlansFactory));
            container.RegisterSingleton(typeof(Implementation.Transfer.Scheduling.AgentsSnapshotsAgendaStorage));
            container.RegisterType(typeof(Contracts.Transfer.ITransferRequester), typeof(Implementation.Transfer.TransferRequester));
            host.AddService(typeof(Implementation.Transfer.Queuing.Implementation.LimitedTransferQueueService));
            host.AddService(typeof(Implementation.Transfer.Scheduling.TransferScheduler));
            host.AddService(typeof(Implementation.Transfer.TransfersCommunicator));
            // The transfer schedule templates (kept in the configuration), the archive helpers (folder layouts of local,
            // network and cloud archives; manifests, machines and volume images of an archive).
            host.AddService(typeof(Implementation.Transfer.Scheduling.Templates.TransferScheduleTemplatesStorage));
            container.RegisterType(typeof(Contracts.Backup.IDiskLayoutHelperFactory), typeof(Implementation.Backup.DiskLayoutHelperFactory));
            container.RegisterType(typeof(Implementation.Backup.IBackupHelper), typeof(Implementation.Backup.BackupHelper));
            // The archive's segment writers (local, network and cloud folders, Amazon with Glacier) and its data and index files.
            container.RegisterType(typeof(Implementation.Backup.Writer.IFileWriterFactory), typeof(Implementation.Backup.Writer.FileWriterFactory));
            container.RegisterType(typeof(Implementation.Backup.Reader.IFileReaderFactory), typeof(Implementation.Backup.Reader.FileReaderFactory));
            container.RegisterType(typeof(Implementation.Backup.Writer.IBackupSegmentWriterFactory), typeof(Implementation.Backup.Writer.BackupSegmentWriterFactory));
            container.RegisterType(typeof(Implementation.Backup.Reader.IBackupSegmentReaderFactory), typeof(Implementation.Backup.Reader.BackupSegmentReaderFactory));
            // What the archive jobs use: the manifest of an archive, the checks of an archive.
            container.RegisterType(typeof(Implementation.Backup.Jobs.IBackupManifestGeneratorFactory), typeof(Implementation.Backup.Jobs.BackupManifestGeneratorFactory));
            container.RegisterType(typeof(Implementation.Backup.Checks.ICheckBackupJobHelper), typeof(Implementation.Backup.Checks.CheckBackupJobHelper));
            // The archive service (archives, imports, checks of archives, with the edition's archive limits).
            host.AddService(typeof(Implementation.Backup.LimitedBackupService));
            // Attached archives (mount, unmount, delete; their machines and recovery points): the archive repositories,
            // their volume snapshots and the readers/writers of their files, with the edition's limits.
            container.RegisterType(typeof(Implementation.BackupStorage.IBackupBasedVolumeSnapshotFactory), typeof(Implementation.BackupStorage.BackupBasedVolumeSnapshotFactory));
            container.RegisterType(typeof(Implementation.RecoveryPoints.ImplementationDependent.BackupStorage.IBackupFilesReaderWriterFactory), typeof(Implementation.RecoveryPoints.ImplementationDependent.BackupStorage.BackupFilesReaderWriterFactory));
            container.RegisterType(typeof(Implementation.RecoveryPoints.ImplementationDependent.BackupStorage.IBackupFilesReaderRawFactory), typeof(Implementation.RecoveryPoints.ImplementationDependent.BackupStorage.BackupFilesReaderRawFactory));
            container.RegisterType(typeof(Contracts.BackupStorage.IBackupSnapshotRegistryFactory), typeof(Implementation.BackupStorage.BackupSnapshotRegistryFactory));
            container.RegisterType(typeof(Contracts.BackupStorage.IBackupRepositoryFactory), typeof(Implementation.BackupStorage.BackupRepositoryFactory));
            host.AddService(typeof(Implementation.BackupStorage.LimitedBackupRepositoryService));
            // The scheduled archives and imports (the start sets its [ExternalDependency] properties before it initializes).
            host.AddService(typeof(Implementation.Backup.ScheduledBackupService));

            // Replication and cloud
            container.RegisterType(typeof(Common.Contracts.Settings.IApplicationConfigService), typeof(Common.Implementation.Settings.ApplicationConfigService));
            container.RegisterType(typeof(Common.Contracts.ApplicationId.IApplicationIdService), typeof(Common.Implementation.ApplicationId.ApplicationIdService));
            container.RegisterType(typeof(Contracts.CloudCommunication.ICloudCertificateService), typeof(Implementation.CloudCommunication.CloudCertificateService));
            host.AddService(typeof(Implementation.CloudCommunication.CloudCommunicationConfigurationService));
            // Sends the Core's events and the Core's/agents' metadata to the vendor cloud (when the Core is registered there).
            host.AddService(typeof(Implementation.CloudCommunication.CoreEventsSenderService));
            host.AddService(typeof(Implementation.CloudCommunication.CoreMetadataSenderService));
            container.RegisterType(typeof(Implementation.GlobalSync.IUsedVolumeImageIdsRegistry), typeof(Implementation.GlobalSync.UsedVolumeImageIdsRegistry));
            host.AddService(typeof(Implementation.Cloud.CloudRegionsProvider));
            host.AddService(typeof(Implementation.GlobalSync.VolatileVolumeImagesRegistryService));
            container.RegisterType(typeof(Common.Contracts.FileTransferring.IFileUploaderFactory), typeof(Common.Implementation.FileTransferring.FileUploaderFactory));
            container.RegisterType(typeof(Common.Contracts.FileTransferring.IFileDownloaderFactory), typeof(Common.Implementation.FileTransferring.FileDownloaderFactory));
            // Channels to the vendor cloud: the portal's on-premise apps service at the CloudHostAddress app setting,
            // every other cloud service at the DRaaS address that the portal (or the DRaaSHostAddress setting) gives.
            container.RegisterInstance(typeof(global::Cloud.Common.Communication.Wcf.ICloudChannelFactory<global::Cloud.Common.Contracts.OnPremiseApps.IOnPremiseAppsService>),
                new Implementation.Cloud.CoreServiceCloudChannelFactory<global::Cloud.Common.Contracts.OnPremiseApps.IOnPremiseAppsService>(new Common.Implementation.Settings.ApplicationConfigService(), "CloudHostAddress"));
            container.RegisterType(typeof(global::Cloud.Common.Communication.Wcf.ICloudChannelFactory<>), typeof(Implementation.Cloud.CoreServiceCloudChannelFactory<>));
            container.RegisterType(typeof(Implementation.Cloud.IDRaaSInformationProvider), typeof(Implementation.Cloud.DRaaSInformationProvider));
            // Cloud commands (force transfers, update the storage plugin), found as ICloudCommunicationMessageHandler implementations.
            container.RegisterSingleton(typeof(Implementation.CloudCommunication.Messages.Handlers.ForceTransferHandler));
            container.RegisterSingleton(typeof(Implementation.CloudCommunication.Messages.Handlers.UpdateStoragePluginHandler));
            // Cloud accounts' storage: Azure blob storage, Amazon S3 and S3 Glacier providers, made for an account or a backup location.
            container.RegisterType(typeof(Contracts.Cloud.ICloudProviderFactory), typeof(Implementation.Cloud.CloudProviderFactory));
            container.RegisterType(typeof(Common.Implementation.Virtualization.EC2Api.IEC2ServerFactory), typeof(Common.Implementation.Virtualization.EC2Api.EC2ServerFactory));
            // Replication: the paired Cores (one store for all its interfaces, IRemoteCoresProvider among them; LimitedRemoteCoresStorage, which refuses
            // partners beyond the edition's limits, would make a constructor cycle: VersionLimitationManager -> IEventGenerator -> ... -> IRemoteCoresProvider), the clients of another Core's replication API,
            // remote master/slave Cores, replicated volume image streams.
            container.RegisterSingleton(typeof(Implementation.Replication.RemoteCoresStorage));
            container.RegisterType(typeof(Implementation.Replication.Jobs.IRemoteReplicationChildJobsFactory), typeof(Implementation.Replication.Jobs.RemoteReplicationChildJobsFactory));
            container.RegisterType(typeof(Implementation.ICoreReplicationClientFactory), typeof(Implementation.Replication.CoreReplicationClientFactory));
            container.RegisterType(typeof(Implementation.IRemoteMasterCoreFactory), typeof(Implementation.Replication.RemoteMasterCoreFactory));
            container.RegisterType(typeof(Implementation.IRemoteSlaveCoreFactory), typeof(Implementation.Replication.RemoteSlaveCoreFactory));
            // The replicated machines of a paired Core: the agents replicated to a slave Core and those a master Core replicates here.
            container.RegisterType(typeof(Implementation.IRemoteReplicatedSlaveAgentFactory), typeof(Implementation.Replication.RemoteReplicatedSlaveAgentFactory));
            container.RegisterType(typeof(Implementation.IRemoteReplicatedMasterAgentFactory), typeof(Implementation.Replication.RemoteReplicatedMasterAgentFactory));
            container.RegisterType(typeof(Implementation.Replication.VolumeImage.ISpeedLimitStreamFactory), typeof(Implementation.Replication.VolumeImage.SpeedLimitStreamFactory));
            container.RegisterType(typeof(Implementation.Replication.VolumeImage.IRemoteVolumeImagesReplicatorFactory), typeof(Implementation.Replication.VolumeImage.RemoteVolumeImagesReplicatorFactory));
            container.RegisterType(typeof(Implementation.Replication.VolumeImage.IReplicatedRecordReaderWriterFactory), typeof(Implementation.Replication.VolumeImage.ReplicatedRecordReaderWriterFactory));
            // The incoming replication sessions of volume images (one registry, sessions time out when idle), the connections of
            // direct (O3E to O3E) sessions to this Core's O3E servers (their factory is above).
            container.RegisterSingleton(typeof(Implementation.Replication.VolumeImage.VolumeImageReplicationSessionManager));
            // Outgoing replication of volume images: the senders (DVM, O3E records, or direct O3E to O3E through the O3E proxy
            // with its firewall ports and the remote O3E connection), the O3E diagnostics messages.
            container.RegisterType(typeof(Implementation.O3E.Phantom.DirectReplication.IO3ERemoteConnectionFactory), typeof(Implementation.O3E.Phantom.DirectReplication.O3ERemoteConnectionFactory));
            container.RegisterType(typeof(Common.Implementation.Firewall.IFirewallManagement), typeof(Common.Implementation.Firewall.FirewallManagement));
            container.RegisterType(typeof(Common.O3E.Phantom.Contracts.Diagnostic.IO3EDiagnosticsMessageProcessor), typeof(Common.O3E.Phantom.Implementation.Diagnostic.O3EDiagnosticsMessageProcessor));
            container.RegisterType(typeof(Implementation.Replication.VolumeImage.IVolumeImageSenderFactory), typeof(Implementation.Replication.VolumeImage.VolumeImageSenderFactory));
            container.RegisterType(typeof(Implementation.Replication.IVolumeImagesReplicatorFactory), typeof(Implementation.Replication.VolumeImage.VolumeImagesReplicatorFactory));
            // Recovery points replicated to the vendor cloud as Core objects: the cloud storage service clients (general and
            // upload), the cloud volume images and recovery points; the volume transfer request factory (takes the storage address).
            container.RegisterType(typeof(Implementation.CloudStorage.IStorageServiceClientFactory), typeof(Implementation.CloudStorage.StorageServiceClientFactory));
            container.RegisterType(typeof(Implementation.CloudStorage.ICloudVolumeImageFactory), typeof(Implementation.CloudStorage.CloudVolumeImageFactory));
            container.RegisterType(typeof(Implementation.CloudStorage.ICloudRecoveryPointFactory), typeof(Implementation.CloudStorage.CloudRecoveryPointFactory));
            container.RegisterType(typeof(Implementation.Transfer.IVolumeTransferJobRequestFactory), typeof(Implementation.Transfer.VolumeTransferJobRequestFactory));
            // Core configuration backup and restore: the checks of a backup location and the restart after a restore.
            container.RegisterType(typeof(Implementation.CoreConfigurationBackupRestore.ICoreConfigurationValidationFactory), typeof(Implementation.CoreConfigurationBackupRestore.CoreConfigurationValidationFactory));
            container.RegisterType(typeof(Implementation.Installations.IDiagnosticsService), typeof(Implementation.Installations.DiagnosticsService));
            host.AddService(typeof(Implementation.CoreConfigurationBackupRestore.CoreBackupRestoreService));
            // Cloud accounts (add, browse, upload/download, delete items, EC2 lookups) and replication to the vendor cloud.
            host.AddService(typeof(Implementation.Cloud.CloudService));
            // Azure classic subscriptions: the Service Management clients and the stored management certificates.
            container.RegisterType(typeof(Contracts.Cloud.Deployment.Azure.IWindowsAzureWrapperFactory), typeof(Implementation.Cloud.Deployment.Azure.WindowsAzureWrapperFactory));
            host.AddService(typeof(Implementation.Cloud.Deployment.Azure.ManagementCertificatesStorageService));
            // The checks of a deployment of an exported machine to Azure.
            container.RegisterType(typeof(Implementation.Cloud.Deployment.Azure.IWindowsAzureVirtualMachineDeploymentRequestValidatorFactory), typeof(Implementation.Cloud.Deployment.Azure.WindowsAzureVirtualMachineDeploymentRequestValidatorFactory));
            container.RegisterType(typeof(Implementation.Cloud.Deployment.ICloudVirtualMachineDeploymentValidatorStorage), typeof(Implementation.Cloud.Deployment.CloudVirtualMachineDeploymentValidatorStorage));
            container.RegisterType(typeof(Implementation.Cloud.ICloudVirtualMachineDeploymentValidationHelper), typeof(Implementation.Cloud.Deployment.CloudVirtualMachineDeploymentValidationHelper));
            // Deployments of machines exported to Azure (queue a deployment, the exported disks, cloud services, sizes,
            // networks of a subscription), and the storage accounts of Azure classic subscriptions as cloud accounts.
            container.RegisterType(typeof(Common.Implementation.Cloud.WindowsAzure.ICloudVirtualMachineDisksManagerFactory), typeof(Common.Implementation.Cloud.WindowsAzure.CloudVirtualMachineDisksManagerFactory));
            container.RegisterType(typeof(Contracts.Cloud.Deployment.ICloudVirtualMachineDeploymentService), typeof(Implementation.Cloud.Deployment.CloudVirtualMachineDeploymentService));
            container.RegisterType(typeof(Implementation.Cloud.Deployment.ICloudVirtualMachineDeploymentEngineFactory), typeof(Implementation.Cloud.Deployment.CloudVirtualMachineDeploymentEngineFactory));
            host.AddService(typeof(Implementation.Cloud.AzureCloudService));
            host.AddService(typeof(Implementation.Replication.Cloud.CloudReplicationService));
            // Seed drives, the synchronizers of paired Cores, and replication itself (within the edition's limits).
            host.AddService(typeof(Implementation.Replication.SeedDrive.SeedDriveService));
            container.RegisterType(typeof(Implementation.Replication.IReplicationSynchronizerFactory), typeof(Implementation.Replication.ReplicationSynchronizerFactory));
            host.AddService(typeof(Implementation.Replication.LimitedReplicationService));
            // Starts the outgoing replication jobs of the replicated machines (queue, nightly-job and application checks).
            host.AddService(typeof(Implementation.Replication.Jobs.AgentReplicationJobManager));

            // Jobs, events and reports (schedulers of configured entries, the job info serializer, job completion
            // events, event texts and types, syslog senders, e-mail sending, the SNMP object store).
            container.RegisterType(typeof(Implementation.Scheduling.ICommandsScheduler), typeof(Implementation.Scheduling.CommandsScheduler));
            container.RegisterType(typeof(Implementation.Scheduling.ICommandFactory), typeof(Implementation.Scheduling.CommandFactory));
            // The scheduled reports (each configured report is built and delivered on its calendar).
            host.AddService(typeof(Implementation.AutoReporting.AutoReportService));
            container.RegisterType(typeof(Implementation.AutoReporting.IReportRequestFactory), typeof(Implementation.AutoReporting.ReportRequestFactory));
            container.RegisterSingleton(typeof(Implementation.Scheduling.ApplicationScheduler));
            container.RegisterType(typeof(Implementation.BackgroundJobs.IBackgroundJobInfoSerializer), typeof(Implementation.BackgroundJobs.BackgroundJobInfoSerializer));
            container.RegisterSingleton(typeof(Implementation.BackgroundJobs.EventsGeneration.BackgroundJobEventGenerator));
            container.RegisterType(typeof(Implementation.BackgroundJobs.EventsGeneration.IBackgroundJobReportingComponentsFactory), typeof(Implementation.BackgroundJobs.EventsGeneration.BackgroundJobReportingComponentsFactory));
            container.RegisterType(typeof(Contracts.Events.IResourceManagerWrapperFactory), typeof(Implementation.Events.ResourceManagerWrapperFactory));
            container.RegisterType(typeof(Contracts.Events.IEventTextComposer), typeof(Implementation.Events.EventTextComposer));
            container.RegisterType(typeof(Contracts.Events.IEventDescriptionBuilder), typeof(Implementation.Events.EventDescriptionBuilder));
            container.RegisterType(typeof(Contracts.Events.IEventFriendlyNameBuilder), typeof(Implementation.Events.EventFriendlyNameBuilder));
            container.RegisterType(typeof(Implementation.Events.IEventTypeFactory), typeof(Implementation.Events.EventTypeFactory));
            container.RegisterType(typeof(Contracts.Events.IEventTypesBuilder), typeof(Implementation.Events.EventTypesBuilder));
            container.RegisterType(typeof(Implementation.Events.IEventFactory), typeof(Implementation.Events.EventFactory));
            container.RegisterType(typeof(Implementation.Events.Notificators.ISyslogSenderFactory), typeof(Implementation.Events.Notificators.SyslogSenderFactory));
            container.RegisterType(typeof(Implementation.Emails.IEmailSender), typeof(Implementation.Emails.EmailSender));
            container.RegisterSingleton(typeof(Implementation.Snmp.Store.SnmpTrie));
            container.RegisterSingleton(typeof(Implementation.Snmp.Store.SnmpDataObjectStore));
            container.RegisterType(typeof(Implementation.Snmp.ISnmpRequestHandler), typeof(Implementation.Snmp.SnmpRequestHandler));
            container.RegisterType(typeof(Implementation.Snmp.Parser.ISnmpRawDataScannerFactory), typeof(Implementation.Snmp.Parser.SnmpRawDataScannerFactory));
            container.RegisterType(typeof(Implementation.Snmp.Messages.ISnmpMessageFactory), typeof(Implementation.Snmp.Messages.SnmpMessageFactory));
            container.RegisterType(typeof(Implementation.Snmp.Parser.ISnmpMessageParser), typeof(Implementation.Snmp.Parser.SnmpMessageParser));
            container.RegisterType(typeof(Implementation.Snmp.ISnmpCommunicator), typeof(Implementation.Snmp.SnmpCommunicator));
            container.RegisterType(typeof(Implementation.Snmp.ISnmpAgent), typeof(Implementation.Snmp.SnmpAgent));
            // Reports (rendering, the command of each report kind, reports made in the background).
            container.RegisterType(typeof(Replay.Reporting.Implementation.IReportDocumentBuilder), typeof(Replay.Reporting.Implementation.ReportDocumentBuilder));
            container.RegisterType(typeof(Implementation.Reporting.IReportCommandsFactory), typeof(Implementation.Reporting.ReportCommandsFactory));
            container.RegisterSingleton(typeof(Implementation.Reporting.DoneReportsStorage));
            container.RegisterType(typeof(Implementation.Reporting.IReportBuilder), typeof(Implementation.Reporting.ReportBuilder));
            // The data of the summary, nostalgia, job summary and repository reports, and the font and page layout of report documents.
            container.RegisterType(typeof(Implementation.Reporting.SummaryReports.ISummaryReportingService), typeof(Implementation.Reporting.SummaryReports.SummaryReportingService));
            // The job and failure report data read from the job history.
            container.RegisterType(typeof(Implementation.Reporting.IReportingService), typeof(Implementation.Reporting.ReportingService));
            container.RegisterType(typeof(Contracts.Reporting.Configuring.IReportsConfigurationService), typeof(Implementation.Reporting.Configuring.ReportsConfigurationService));
            // The database the Core keeps events and the job history in (its service, accounts and connection;
            // without a reachable MongoDB server the storage logs it and tries again on its timer), the SNMP agent.
            container.RegisterType(typeof(Implementation.Storage.IMongoNamingSupply), typeof(Implementation.Storage.MongoNamingSupply));
            host.AddService(typeof(Implementation.Storage.MongoServiceController));
            host.AddService(typeof(Implementation.Storage.UserManagement.MongoUserAccountsManager));
            host.AddService(typeof(Implementation.Storage.MongoDatabaseStorageService));
            container.RegisterType(typeof(Implementation.Storage.AutoLogFilesRotating.IMongoLogRotationService), typeof(Implementation.Storage.AutoLogFilesRotating.MongoLogRotationService));
            container.RegisterInstance(typeof(Contracts.Events.IEventResourceManager), new Implementation.Events.EventResourceManager(
                "Replay.Core.Contracts.Events.EventDefinitions.EventTexts", "Replay.Core.Contracts.dll", container.Resolve<Replay.Localization.Base.Contracts.ILocalizationService>()));
            container.RegisterType(typeof(Implementation.Events.IEventRecordQueryBuilder), typeof(Implementation.Events.EventRecordQueryBuilder));
            host.AddService(typeof(Implementation.Events.EventsStorageService));
            host.AddService(typeof(Implementation.Reporting.ReportsStorageService));
            // The database's retention period, applied when the nightly jobs have run.
            host.AddService(typeof(Implementation.Storage.DatabaseRetentionService));
            // Background jobs (the running and finished jobs, building a job from its request, the job history writers and queries).
            container.RegisterSingleton(typeof(Implementation.BackgroundJobs.ActiveBackgroundJobsOrganizer));
            container.RegisterSingleton(typeof(Implementation.BackgroundJobs.CompletedBackgroundJobsInfoOrganizer));
            container.RegisterType(typeof(Contracts.BackgroundJobs.IBackgroundJobInstanceBuilder), typeof(Implementation.BackgroundJobs.BackgroundJobInstanceBuilder));
            container.RegisterType(typeof(Implementation.BackgroundJobs.IBackgroundJobInfoWritersFactory), typeof(Implementation.BackgroundJobs.BackgroundJobInfoWritersFactory));
            container.RegisterType(typeof(Implementation.BackgroundJobs.IBackgroundJobInfoRetriever), typeof(Implementation.BackgroundJobs.BackgroundJobInfoRetriever));
            container.RegisterType(typeof(Implementation.BackgroundJobs.IBackgroundJobRepositoriesRetrieverFactory), typeof(Implementation.BackgroundJobs.BackgroundJobRepositoriesRetrieverFactory));
            container.RegisterType(typeof(Implementation.BackgroundJobs.IBackgroundJobRepositoriesRetriever), typeof(Implementation.BackgroundJobs.BackgroundJobRepositoriesRetriever));
            container.RegisterType(typeof(Contracts.BackgroundJobs.ILimitedJobEligibilityValidator), typeof(Implementation.BackgroundJobs.LimitedJobEligibilityValidator));
            // The rules that keep apart jobs that must not run together, and the queue that starts jobs (one instance for
            // IBackgroundJobService and its other interfaces; the limited one keeps the edition's limits on jobs in force).
            host.AddService(typeof(Implementation.BackgroundJobs.BackgroundJobsCompatibilityRulesStorage));
            host.AddService(typeof(Implementation.BackgroundJobs.LimitedBackgroundJobService));
            // Diagnostics (the jobs that gather diagnostic information and the appliance server's logs, the newest log archive).
            host.AddService(typeof(Implementation.Diagnostics.CoreDiagnosticsService));
            // Restarting or stopping the Core's service (at once or when the running jobs end), done by a process of its own.
            container.RegisterType(typeof(Common.Implementation.Diagnostics.IServiceControl), typeof(Common.Implementation.Diagnostics.ServiceControl));
            container.RegisterType(typeof(Common.Implementation.Diagnostics.IOutOfProcRunner), typeof(Common.Implementation.Diagnostics.OutOfProcRunner));
            container.RegisterSingleton(typeof(Implementation.Diagnostics.ServiceStateManager));
            // Events (the store of raised events with its alerting settings and latest-events buffer, the texts of
            // event templates, the generator that hands raised events to the store), e-mail sending, the nightly jobs,
            // the SNMP agent, and the alert notifiers (e-mail, SNMP traps, syslog, Windows event log) that AlertsNotificationService
            // hands each stored alert to.
            host.AddService(typeof(Implementation.Events.EventsService));
            host.AddService(typeof(Implementation.Events.TemplatedMessagesBuilder));
            host.AddService(typeof(Implementation.Events.EventGenerator));
            host.AddService(typeof(Implementation.Emails.EmailsService));
            host.AddService(typeof(Implementation.NightlyJobs.NightlyJobsService));
            host.AddService(typeof(Implementation.Snmp.SnmpService));
            host.AddService(typeof(Implementation.Events.AlertsNotificationService));
            container.RegisterType(typeof(Contracts.Events.Notificators.IEmailNotificator), typeof(Implementation.Events.Notificators.EmailNotificator));
            container.RegisterType(typeof(Contracts.Events.Notificators.ISnmpNotificator), typeof(Implementation.Events.Notificators.SnmpNotificator));
            container.RegisterType(typeof(Contracts.Events.Notificators.ISyslogNotificator), typeof(Implementation.Events.Notificators.SyslogNotificator));
            container.RegisterType(typeof(Contracts.Events.Notificators.IWindowsEventLogNotificator), typeof(Implementation.Events.Notificators.WindowsEventLogNotificator));

            // Network names, Hyper-V WMI connections and failover clusters, the SQLite database clients.
            container.RegisterType(typeof(Common.Implementation.Utilities.INetworkHelper), typeof(Common.Implementation.Utilities.NetworkHelper));
            container.RegisterType(typeof(Common.Implementation.NetworkAccess.INetworkShareMapper), typeof(Common.Implementation.NetworkAccess.NetworkShareMapper));
            container.RegisterType(typeof(Common.Implementation.Utilities.IDiskInformation), typeof(Common.Implementation.Utilities.DiskInformation));
            container.RegisterType(typeof(Common.Implementation.Virtualization.HyperV.IHyperVWmiConnectionFactory), typeof(Common.Implementation.Virtualization.HyperV.HyperVWmiConnectionFactory));
            container.RegisterType(typeof(Common.Contracts.Virtualization.HyperV.IHyperVRemoteLocationShareFactory), typeof(Common.Implementation.Virtualization.HyperV.HyperVRemoteLocationShareFactory));
            container.RegisterType(typeof(Common.Implementation.Virtualization.HyperV.IHyperVHelper), typeof(Common.Implementation.Virtualization.HyperV.HyperVHelper));
            container.RegisterType(typeof(Common.Implementation.Cluster.FailoverCluster.IWindowsFailoverClusterHelperFactory), typeof(Common.Implementation.Cluster.FailoverCluster.WindowsFailoverClusterHelperFactory));
            container.RegisterType(typeof(Implementation.Export.IExportLimitationChecker), typeof(Implementation.Export.ExportLimitationChecker));
            container.RegisterType(typeof(Contracts.Export.IExportConfigurationService), typeof(Implementation.Export.ExportConfigurationService));
            container.RegisterType(typeof(Implementation.Export.Validation.LocationSupportLargeFiles.ILocationSupportLargeFilesValidatorStorage), typeof(Implementation.Export.Validation.LocationSupportLargeFiles.LocationSupportLargeFilesValidatorStorage));
            // WMI connections to machines, and the scripts a person puts around jobs (data folder\Scripts\<name>.ps1).
            container.RegisterType(typeof(Common.Contracts.WmiApi.IWmiWrapperFactory), typeof(Common.Implementation.WmiApi.WmiWrapperFactory));
            container.RegisterType(typeof(Common.Contracts.PowerShellExecution.IPowerShellExecutionService), typeof(Common.Implementation.PowerShellExecution.PowerShellExecutionService));
            // What a Hyper-V host or cluster tells through WMI (its summary and virtual machines, cluster nodes).
            container.RegisterType(typeof(Contracts.HyperV.IHyperVWmiService), typeof(Implementation.HyperV.HyperVWmiService));
            // The checks of a Hyper-V host as export target (credentials, Hyper-V installed and running, disk, capabilities).
            container.RegisterType(typeof(Implementation.Export.Validation.HyperV.IHyperVValidationFactory), typeof(Implementation.Export.Validation.HyperV.HyperVValidationFactory));
            // The check that the system volume of a machine to export lies on its first disk.
            container.RegisterType(typeof(Implementation.Export.Validation.SystemVolumeDiskLocation.ISystemVolumeDiskLocationValidationFactory), typeof(Implementation.Export.Validation.SystemVolumeDiskLocation.SystemVolumeDiskLocationValidationFactory));
            // The RAM checks of an export by target kind (VMware Workstation, ESXi, Hyper-V host memory).
            container.RegisterType(typeof(Contracts.Export.IExportingAgentRamValidatorStorage), typeof(Implementation.Export.Validation.ExportingAgentRam.ExportingAgentRamValidatorStorage));
            container.RegisterType(typeof(global::DatabaseClient.Contracts.DatabaseClient.IDatabaseClientProvider), typeof(global::DatabaseClient.Implementation.DatabaseClient.DatabaseClientProvider));
            // Export queue entries (one per export request) and the virtual standby targets (Hyper-V host, ESXi server) by location.
            container.RegisterType(typeof(Contracts.Export.IExportQueueEntryFactory), typeof(Implementation.Export.ExportQueueEntryFactory));
            container.RegisterType(typeof(Contracts.Export.VirtualStandbyTarget.IVirtualStandbyTargetFactory), typeof(Implementation.Export.VirtualStandbyTarget.VirtualStandbyTargetFactory));
            container.RegisterType(typeof(Common.Implementation.Virtualization.HyperV.IHyperVWmiVirtualMachineFactory), typeof(Common.Implementation.Virtualization.HyperV.HyperVWmiVirtualMachineFactory));
            // Pausing, resuming, protecting and unprotecting the volumes of Hyper-V machines through their host agents.
            container.RegisterType(typeof(Contracts.HyperV.IHyperVProtectionHelper), typeof(Implementation.HyperV.Agents.HyperVProtectionHelper));
            // The state metadata of Hyper-V machines kept between metadata refreshes (SQLite in the data folder), one for all.
            container.RegisterSingleton(typeof(Implementation.HyperV.MetadataCaching.HyperVMetadataCachingService));
            // The Hyper-V service (host settings, the nightly clean of orphaned registry keys on the hosts; the Hyper-V agents take it).
            host.AddService(typeof(Implementation.HyperV.HyperVService));
            // Adding Hyper-V hosts and clusters (with agent auto-deploy), their virtual machines and the SMB servers that hold their files.
            container.RegisterType(typeof(Contracts.HyperV.IHyperVAgentsService), typeof(Implementation.HyperV.HyperVAgentsService));
            // The checks of an export target and of the machine's settings there (path, free space, duplicates, Azure
            // containers, virtual standby folders), by target kind.
            container.RegisterType(typeof(Common.Implementation.Cloud.WindowsAzure.PageBlob.IWindowsAzurePageBlobManagerFactory), typeof(Common.Implementation.Cloud.WindowsAzure.PageBlob.WindowsAzurePageBlobManagerFactory));
            container.RegisterType(typeof(Implementation.Export.Validation.WindowsAzure.IWindowsAzureValidationFactory), typeof(Implementation.Export.Validation.WindowsAzure.WindowsAzureValidationFactory));
            container.RegisterType(typeof(Implementation.Export.Validation.VirtualStandbyLocation.IVirtualStandbyValidationHelperFactory), typeof(Implementation.Export.Validation.VirtualStandbyLocation.VirtualStandbyValidationHelperFactory));
            container.RegisterType(typeof(Implementation.Export.Validation.VirtualBox.IVirtualBoxValidationFactory), typeof(Implementation.Export.Validation.VirtualBox.VirtualBoxValidationFactory));
            container.RegisterType(typeof(Implementation.Export.Validation.EC2.IEC2ValidationFactory), typeof(Implementation.Export.Validation.EC2.EC2ValidationFactory));
            container.RegisterType(typeof(Implementation.Export.Validation.CanStartExport.ICanStartExportValidationFactory), typeof(Implementation.Export.Validation.CanStartExport.CanStartExportValidationFactory));
            container.RegisterType(typeof(Implementation.Export.Validation.VMWare.IVMWareValidationFactory), typeof(Implementation.Export.Validation.VMWare.VMWareValidationFactory));
            container.RegisterType(typeof(Contracts.Export.IExportingAgentCpuSettingsValidatorStorage), typeof(Implementation.Export.Validation.ExportingCpuSettings.ExportingAgentCpuSettingsValidatorStorage));
            container.RegisterType(typeof(Contracts.Export.IExportLocationValidatorStorage), typeof(Implementation.Export.Validation.ExportLocation.ExportLocationValidatorStorage));
            container.RegisterType(typeof(Implementation.Export.Validation.MachineSettings.IMachineSettingsValidatorStorage), typeof(Implementation.Export.Validation.MachineSettings.MachineSettingsValidatorStorage));
            container.RegisterType(typeof(Contracts.Export.IAgentExportValidationStorage), typeof(Implementation.Export.Validation.AgentExportValidationStorage));
            container.RegisterType(typeof(Implementation.Export.Validation.IExportValidationHelper), typeof(Implementation.Export.Validation.ExportValidationHelper));
            // The machine an export to Azure left in its container (found again, removed).
            container.RegisterType(typeof(Common.Contracts.Virtualization.Azure.IWindowsAzureVirtualMachineFactory), typeof(Common.Implementation.Cloud.WindowsAzure.WindowsAzureVirtualMachineFactory));
            container.RegisterType(typeof(Implementation.Export.IAzureExportVirtualMachineResultsHelper), typeof(Implementation.Export.AzureExportVirtualMachineResultsHelper));
            // The exporter of recovery points to a virtual machine (the export job takes it): which blocks an export copies, and
            // what stands in here for the target's virtual machine builders, the offline post-processing of the exported Windows
            // (registry, drivers, agent settings) and the Windows disk quota control (see their files).
            container.RegisterType(typeof(Contracts.Export.IVolumeBlockExportSelectorFactory), typeof(Implementation.Export.VolumeBlockExportSelectorFactory));
            container.RegisterType(typeof(Common.Contracts.Virtualization.IVirtualMachineBuilderFactory), typeof(Common.Implementation.Virtualization.VirtualMachineBuilderFactory));
            container.RegisterType(typeof(Common.Contracts.Virtualization.IP2VPostprocessor), typeof(Common.Implementation.Virtualization.P2VPostprocessor));
            container.RegisterType(typeof(Common.Contracts.CoreCallback.ICoreCallbackConfigurationWriter), typeof(Common.Implementation.CoreCallback.CoreCallbackConfigurationWriter));
            container.RegisterType(typeof(Common.Contracts.PowerShellExecution.IPowerShellConfigurationWriter), typeof(Common.Implementation.PowerShellExecution.PowerShellConfigurationWriter));
            container.RegisterType(typeof(Common.Contracts.Utilities.DiskQuota.IDiskQuotaControlFactory), typeof(Common.Implementation.Utilities.DiskQuota.DiskQuotaControlFactory));
            container.RegisterType(typeof(Implementation.Export.IVirtualMachineExporterFactory), typeof(Implementation.Export.VirtualMachineExporterFactory));
            // The export queue (one-time exports, Azure deploys) and the virtual standby scheduler that fills it.
            host.AddService(typeof(Implementation.Export.ExportQueueService));
            host.AddService(typeof(Implementation.Export.LimitedExportSchedulerService));

            // Clients of the licence portal (phone home).
            container.RegisterType(typeof(Implementation.Licensing.IPhoneHomeClientFactory), typeof(Implementation.Licensing.PhoneHomeClientFactory));
            // The TLS certificate validation of the process (the licence portal's host, mail servers); the start sets it up.
            container.RegisterType(typeof(Contracts.CertificateValidation.ICertificateValidationService), typeof(Implementation.CertificateValidation.CertificateValidationService));
            // The heartbeat's report of the Core, its agents and hypervisors, and the licence service (unlicensed until the
            // licence portal accepts a group key).
            container.RegisterType(typeof(Implementation.Licensing.IHeartbeatBuilder), typeof(Implementation.Licensing.HeartbeatBuilder));
            // The offline check of a product key (its signature, its product for this appliance) that a group key passes
            // before the licence portal is asked.
            container.RegisterType(typeof(Contracts.Licensing.ProductKey.IProductKeyValidator), typeof(Implementation.Licensing.ProductKey.ProductKeyValidator));
            host.AddService(typeof(Implementation.Licensing.LicenseService));
            // The notifications of licence states (expired, grace period, blocked, capacity, repository usage).
            container.RegisterType(typeof(Implementation.Licensing.ILicenseNotificationGenerator), typeof(Implementation.Licensing.LicenseNotificationGenerator));
            // Automatic update: the update server's manifest and fixed issues, the patches installed over the Core.
            container.RegisterType(typeof(Implementation.AutomaticUpdate.IManifestResolver), typeof(Implementation.AutomaticUpdate.ManifestResolver));
            container.RegisterType(typeof(Implementation.AutomaticUpdate.IPatchDetector), typeof(Implementation.AutomaticUpdate.PatchDetector));
            host.AddService(typeof(Implementation.AutomaticUpdate.AutoUpdateService));
            // Push install, upgrade, repair and uninstall of agents on remote machines, installer progress, machine checks.
            host.AddService(typeof(Implementation.PushInstall.PushInstallService));
            // Push install: the executors that deploy the agent to Windows (WMI, admin shares) and Linux (SSH) machines.
            container.RegisterType(typeof(Implementation.PushInstall.IDeployExecutorFactory), typeof(Implementation.PushInstall.DeployExecutorFactory));
            // The limitations of the edition in use, one instance for all limited services.
            container.RegisterType(typeof(Contracts.Limitation.IVersionLimitationManager), typeof(Implementation.Limitation.VersionLimitationManager));
            // Repository sizes and usage totals, and the licensed repository space still unused.
            container.RegisterType(typeof(Contracts.Limitation.IRepositorySizeCalculator), typeof(Implementation.Limitation.RepositorySizeCalculator));
            container.RegisterType(typeof(Contracts.License.ILicenseSpaceProvider), typeof(Implementation.Limitation.LicenseSpaceProvider));
            container.RegisterType(typeof(Implementation.Appliance.ILicenseSpaceProvider), typeof(Implementation.Limitation.LicenseSpaceProvider));
            // The constraint states of the edition in use, as the UI shows them.
            container.RegisterType(typeof(Contracts.Limitation.ILimitedValuesHelper), typeof(Implementation.Limitation.LimitedValuesHelper));
            // The folders of a boot CD build, by Windows PE type.
            container.RegisterType(typeof(Implementation.BootCdBuilder.Jobs.JobManagement.IWorkingPathsProviderFactory), typeof(Implementation.BootCdBuilder.Jobs.JobManagement.WorkingPathsProviderFactory));
            // The driver packages to inject into a boot CD: unpacking (zip), their .inf files read and checked for the platform,
            // and the driver files of each checked .inf kept for the injection (one instance).
            container.RegisterType(typeof(Implementation.BootCdBuilder.Jobs.JobManagement.IWorkingPathsProviderBase), typeof(Implementation.BootCdBuilder.Jobs.JobManagement.WorkingPathsProviderBase));
            container.RegisterType(typeof(Common.Contracts.Utilities.Zip.IZipUnpacker), typeof(Common.Implementation.Utilities.Zip.ZipUnpacker));
            container.RegisterType(typeof(Implementation.BootCdBuilder.DriverPackageHandling.DriverPackageUnpacking.IInfFileProvider), typeof(Implementation.BootCdBuilder.DriverPackageHandling.DriverPackageUnpacking.InfFileProvider));
            container.RegisterType(typeof(Common.Implementation.DriverPackageValidation.InfAnalysis.IRawInfFileFactory), typeof(Common.Implementation.DriverPackageValidation.InfAnalysis.RawInfFileFactory));
            container.RegisterType(typeof(Common.Implementation.DriverPackageValidation.IDriverPackageDescriptionBuilderFactory), typeof(Common.Implementation.DriverPackageValidation.DriverPackageDescriptionBuilderFactory));
            container.RegisterType(typeof(Common.Implementation.DriverPackageValidation.IDriverPackageValidator), typeof(Common.Implementation.DriverPackageValidation.DriverPackageValidator));
            container.RegisterSingleton(typeof(Implementation.BootCdBuilder.Service.InfFilesContentCacheService));
            container.RegisterType(typeof(Implementation.BootCdBuilder.Service.IDriverPackageService), typeof(Implementation.BootCdBuilder.Service.DriverPackageService));
            // The boot CD images built (the ISO database kept in the configuration).
            container.RegisterType(typeof(Implementation.BootCdBuilder.IsoDatabaseManagement.IIsoDatabaseSerializer), typeof(Implementation.BootCdBuilder.IsoDatabaseManagement.IsoDatabaseSerializer));
            container.RegisterSingleton(typeof(Implementation.BootCdBuilder.IsoDatabaseManagement.IsoDatabaseManager));
            // The build of a boot CD ISO image (Windows PE) as a background job, with the checks of what it needs.
            host.AddService(typeof(Implementation.BootCdBuilder.Service.BootCdBuilderService));
            // The status log of a boot CD build.
            container.RegisterType(typeof(Common.Contracts.Utilities.StatusWriter.IStatusWriterFactory), typeof(Common.Implementation.Utilities.StatusWriter.StatusWriterFactory));
            // The appliance model this Core runs on (none unless set in the application settings) and the server features.
            container.RegisterType(typeof(Common.Contracts.Metadata.ICoreFeaturesProvider), typeof(Implementation.Metadata.CoreFeaturesProvider));
            // Virtual appliance: the hypervisor account and the storage locations of its disks, with their checks.
            container.RegisterType(typeof(Implementation.Appliance.Virtual.Validation.IHypervisorAccountInformationValidatorFactory), typeof(Implementation.Appliance.Virtual.Validation.HypervisorAccountInformationValidatorFactory));
            host.AddService(typeof(Implementation.Appliance.Virtual.HypervisorAccountInformationProvider));
            // The provisioning of the virtual appliance's volumes, kept in the configuration.
            container.RegisterType(typeof(Common.Contracts.Appliance.Virtual.Provisioning.IVirtualApplianceProvisioningConfigurationService), typeof(Implementation.Appliance.Virtual.VirtualApplianceProvisioningConfigurationService));
            // The identifier (BIOS serial number) of the virtual appliance, read as its hypervisor (Hyper-V, ESXi) tells it.
            container.RegisterType(typeof(Implementation.Appliance.Virtual.IVirtualApplianceIdentifierProviderFactory), typeof(Implementation.Appliance.Virtual.VirtualApplianceIdentifierProviderFactory));
            // The recovery (RASR/BMR) content of an appliance: its recovery partition, the files to copy, what is missing.
            container.RegisterType(typeof(Implementation.Appliance.IRasrContentHelper), typeof(Implementation.Appliance.VirtualDiskContent.RasrContentHelper));
            // The Windows boot configuration (BCD) stores that the recovery (RASR) content is made bootable with (a stand-in
            // keeps the stores in memory: the Windows BCD provider can't be had here).
            container.RegisterType(typeof(Common.Contracts.WmiApi.BootConfiguration.IBootConfigurationService), typeof(Common.Implementation.WmiApi.BootConfiguration.BootConfigurationService));
            // The collection of the server logs into an archive (the Core's log folder) for the diagnostics' collect job.
            container.RegisterType(typeof(Common.Contracts.Appliance.IApplianceLogsCollector), typeof(Common.Implementation.Appliance.ApplianceLogsCollector));
            // The physical appliance: its provisioned volumes kept in the configuration, its RAID controllers' storage objects (a
            // stand-in finds none: the server maker's storage management software can't be had here). The virtual appliance: the
            // connection to the Hyper-V host's agent (a stand-in that refuses) and the appliance instance of its hypervisor.
            container.RegisterType(typeof(Common.Contracts.Appliance.Physical.Provisioning.IPhysicalApplianceProvisioningConfigurationService), typeof(Implementation.Appliance.Physical.PhysicalApplianceProvisioningConfigurationService));
            container.RegisterType(typeof(Common.Contracts.Appliance.Physical.StorageObjects.IStorageObjectsProviderFactory), typeof(Common.Implementation.Appliance.Physical.StorageObjects.StorageObjectsProviderFactory));
            container.RegisterType(typeof(Common.Contracts.Appliance.Physical.StorageMetadata.IPhysicalApplianceMetadataService), typeof(Common.Implementation.Appliance.Physical.PhysicalApplianceMetadataService));
            // The appliance's trial licence, by its model (only an appliance has one), for the licence service to ask the licence
            // portal to take (ApplianceLicenseService, started on an appliance below).
            container.RegisterType(typeof(Implementation.Appliance.License.IApplianceTrialLicenseProviderFactory), typeof(Implementation.Appliance.Physical.License.PhysicalApplianceTrialLicenseProviderFactory));
            container.RegisterType(typeof(Common.Implementation.Virtualization.HyperV.HyperVAgent.IRemoteHyperVAgentFactory), typeof(Common.Implementation.Virtualization.HyperV.HyperVAgent.RemoteHyperVAgentFactory));
            container.RegisterType(typeof(Implementation.Appliance.Virtual.IVirtualApplianceInstanceProvider), typeof(Implementation.Appliance.Virtual.VirtualApplianceInstanceProvider));
            // On an appliance (its model is in the application settings), the volume configuration of its kind and the actions
            // that give a new disk or the recovery USB key its content (Windows Backup, RASR, repository, virtual standby).
            if (Common.Contracts.Appliance.ApplianceModelConfiguration.IsPhysicalAppliance)
            {
                container.RegisterType(typeof(Contracts.Appliance.VirtualDiskContent.IApplianceProvisioningVolumeConfigurationManager), typeof(Implementation.Appliance.Physical.PhysicalApplianceProvisioningVolumeConfigurationManager));
                // The physical appliance: its RAID virtual disks, the disk groups of its model and its hardware management
                // client (stand-ins: no controller, no models' metadata, no management software here), its disks and volumes, the
                // provisioning plan of its first-time setup, and the service that creates and expands repositories on it and
                // reports RAID events.
                container.RegisterType(typeof(Common.Contracts.Appliance.Physical.IRaidVirtualDiskService), typeof(Common.Implementation.Appliance.Physical.RaidVirtualDiskService));
                container.RegisterType(typeof(Common.Contracts.Appliance.Physical.ModelsMetadata.IPhysicalApplianceModelMetadataService), typeof(Common.Implementation.Appliance.Physical.PhysicalApplianceModelMetadataService));
                container.RegisterType(typeof(Common.Contracts.Appliance.Physical.StorageObjects.IOpenManageCommunicationClient), typeof(Common.Implementation.Appliance.Physical.StorageObjects.OpenManageCommunicationClient));
                container.RegisterType(typeof(Implementation.Appliance.IApplianceVirtualDiskService), typeof(Implementation.Appliance.Physical.PhysicalApplianceVirtualDiskService));
                container.RegisterType(typeof(Implementation.Appliance.Ftbu.IProvisioningPlanner), typeof(Implementation.Appliance.Physical.Ftbu.PhysicalApplianceProvisioningPlanner));
                container.RegisterType(typeof(Contracts.Appliance.Physical.IPhysicalApplianceStorageVolumesProvider), typeof(Implementation.Appliance.Physical.PhysicalApplianceStorageVolumesProvider));
                host.AddService(typeof(Implementation.Appliance.Physical.PhysicalApplianceService));
                // The physical appliance's health (hardware, disks, provisioning, recovery key, Windows Backup: a stand-in says
                // Windows Server Backup is not installed).
                container.RegisterType(typeof(Contracts.Appliance.Health.IApplianceHealthStatusProvider), typeof(Implementation.Appliance.Physical.PhysicalApplianceHealthStatusProvider));
            }
            else if (Common.Contracts.Appliance.ApplianceModelConfiguration.IsVirtualAppliance)
            {
                container.RegisterType(typeof(Contracts.Appliance.VirtualDiskContent.IApplianceProvisioningVolumeConfigurationManager), typeof(Implementation.Appliance.Virtual.VirtualApplianceProvisioningVolumeConfigurationManager));
                // The virtual appliance: its disks in the hypervisor's storage locations, the provisioning plan of its
                // first-time setup, the service that creates and expands repositories on it, and its health (Windows Backup,
                // hypervisor account, storage locations).
                container.RegisterType(typeof(Implementation.Appliance.IApplianceVirtualDiskService), typeof(Implementation.Appliance.Virtual.VirtualApplianceVirtualDiskService));
                container.RegisterType(typeof(Implementation.Appliance.Ftbu.IProvisioningPlanner), typeof(Implementation.Appliance.Virtual.Ftbu.VirtualApplianceProvisioningPlanner));
                host.AddService(typeof(Implementation.Appliance.Virtual.VirtualApplianceService));
                container.RegisterType(typeof(Contracts.Appliance.Health.IApplianceHealthStatusProvider), typeof(Implementation.Appliance.Virtual.VirtualApplianceHealthStatusProvider));
            }

            if (Common.Contracts.Appliance.ApplianceModelConfiguration.IsAppliance)
            {
                container.RegisterType(typeof(Contracts.Appliance.VirtualDiskContent.IVirtualDiskContentActionFactory), typeof(Implementation.Appliance.VirtualDiskContent.VirtualDiskContentActionFactory));
                // On either appliance: the first-time setup (its endpoint on the host's web server), the Windows Backup
                // schedule, the health checks on a timer (by the health status provider of its kind), and the appliance's events.
                host.AddService(typeof(Implementation.Appliance.FtbuApplianceService));
                container.RegisterType(typeof(Common.Contracts.OperatingSystem.WindowsBackupScheduling.IWindowsBackupTaskSchedulerService), typeof(Common.Implementation.OperatingSystem.WindowsBackupScheduling.WindowsBackupTaskSchedulerService));
                host.AddService(typeof(Implementation.Appliance.ApplianceDiagnosticsService));
                container.RegisterType(typeof(Contracts.Appliance.Events.IApplianceEventGenerator), typeof(Implementation.Events.Appliance.ApplianceEventGenerator));
                // Applying the appliance's trial licence as the group key (its phone-home client uses the program's
                // configured endpoint of the licence portal).
                host.AddService(typeof(Implementation.Appliance.ApplianceLicenseService));
            }
            // The disks, partitions and volumes of this machine (the Windows storage management API), and the recovery USB key
            // (prerequisites, the key-writing job's state).
            container.RegisterType(typeof(Common.Contracts.Storage.IMsftStorageObjectsProviderFactory), typeof(Common.Implementation.Storage.MsftStorageObjectsProviderFactory));
            container.RegisterSingleton(typeof(Common.Implementation.Storage.MsftStorageMetadataService));
            host.AddService(typeof(Implementation.Appliance.Bmr.BmrUsbKeyService));
            // Name resolution of the network's machines; what the appliance's first-time setup does once protection runs.
            container.RegisterType(typeof(Common.Contracts.NetworkScanner.INetworkScannerService), typeof(Common.Implementation.NetworkScanner.NetworkScannerService));
            container.RegisterType(typeof(Implementation.Appliance.Ftbu.IFtbuPostProtectionService), typeof(Implementation.Appliance.Ftbu.FtbuPostProtectionService));
            // Whether the machines found on the network are still kept for the first-time setup (one instance). The first-time
            // setup service itself (FtbuApplianceService) waits on IApplianceVirtualDiskService and IProvisioningPlanner, which only an
            // appliance (physical or virtual) has.
            container.RegisterSingleton(typeof(Common.Implementation.NetworkScanner.NetworkScannerCacheService));
            // The Windows settings the first-time setup job changes (a stand-in reads the host name and refuses every change).
            container.RegisterType(typeof(Common.Contracts.OperatingSystem.IOperatingSystemService), typeof(Common.Implementation.OperatingSystem.OperatingSystemService));
            // The files of a directory (the volume markers the virtual appliance looks for).
            container.RegisterType(typeof(Common.Implementation.Utilities.IDirectoryResolver), typeof(Common.Implementation.Utilities.DirectoryResolver));
            // The requests that create each kind of appliance volume (Windows Backup, RASR, repository, virtual standby).
            container.RegisterType(typeof(Implementation.Appliance.Jobs.ICreateApplianceVolumeJobRequestFactory), typeof(Implementation.Appliance.Jobs.CreateApplianceVolumeJobRequestFactory));
            // The mount point a local path lies on, and the check that a path is reachable and writable.
            container.RegisterType(typeof(Common.Contracts.Win32Api.IMountPointSelectorService), typeof(Implementation.Utilities.Storage.MountPointSelectorService));
            container.RegisterType(typeof(Implementation.Utilities.Storage.IPathAccessibilityValidatorFactory), typeof(Implementation.Utilities.Storage.PathAccessibilityValidatorFactory));
            // The entries of the Exchange checksum and mountability check queues and of the Oracle log truncation queue.
            container.RegisterType(typeof(Contracts.Exchange.ChecksumChecks.IChecksumCheckQueueEntryFactory), typeof(Implementation.Exchange.ChecksumChecks.Jobs.ChecksumCheckQueueEntryFactory));
            container.RegisterType(typeof(Contracts.Exchange.MountabilityChecks.IMountabilityCheckQueueEntryFactory), typeof(Implementation.Exchange.MountabilityChecks.Jobs.MountabilityCheckQueueEntryFactory));
            container.RegisterType(typeof(Contracts.Oracle.LogTruncation.IOracleLogTruncationQueueEntryFactory), typeof(Implementation.Oracle.LogTruncation.OracleLogTruncationQueueEntryFactory));
            container.RegisterType(typeof(Contracts.Oracle.IntegrityCheck.IOracleIntegrityCheckQueueEntryFactory), typeof(Implementation.Oracle.IntegrityCheck.OracleIntegrityCheckQueueEntryFactory));
            // The mailbox restore host's checker of Exchange databases, the start and stop of Exchange services through the agent,
            // and the mounts of the recovery point volumes that hold an opened Exchange database.
            container.RegisterType(typeof(Implementation.Exchange.MountabilityChecks.IExchangeMountCheckerFactory), typeof(Implementation.Exchange.MountabilityChecks.ExchangeMountCheckerFactory));
            container.RegisterType(typeof(Implementation.Exchange.IExchangeServerCommandExecutor), typeof(Implementation.Exchange.ExchangeServerCommandExecutor));
            container.RegisterType(typeof(Contracts.MailboxRestore.IDatabaseMountService), typeof(Implementation.MailboxRestore.DatabaseMountService));
            // The Exchange checksum check of a database: its page reader, the page checksum checkers and the checker of a database.
            container.RegisterType(typeof(Implementation.Exchange.ChecksumChecks.IEdbReaderFactory), typeof(Implementation.Exchange.ChecksumChecks.EdbReaderFactory));
            container.RegisterType(typeof(Implementation.Exchange.ChecksumChecks.IEdbChecksumCheckerFactory), typeof(Implementation.Exchange.ChecksumChecks.EdbChecksumCheckerFactory));
            container.RegisterType(typeof(Implementation.Exchange.ChecksumChecks.IExchangeDatabaseCheckerFactory), typeof(Implementation.Exchange.ChecksumChecks.ExchangeDatabaseCheckerFactory));
            // SQL attachability: the checkers of a recovery point and the executors on the Core's SQL instances or on the agent.
            container.RegisterType(typeof(Implementation.Sql.IRecoveryPointAttachabilityCheckerFactory), typeof(Implementation.Sql.RecoveryPointAttachabilityCheckerFactory));
            container.RegisterType(typeof(Implementation.Sql.IAttachabilityExecutorFactory), typeof(Implementation.Sql.AttachabilityExecutorFactory));
            // The file system as the attachability executors use it (the database files on the mounted volumes).
            container.RegisterType(typeof(Common.Implementation.Utilities.IOWrappers.IFileWrapper), typeof(Common.Implementation.Utilities.IOWrappers.FileWrapper));
            container.RegisterType(typeof(Common.Implementation.Utilities.IOWrappers.IDirectoryWrapper), typeof(Common.Implementation.Utilities.IOWrappers.DirectoryWrapper));
            // The connections to SQL Server instances (the Core's own and the agents') and the attach/detach checks on them.
            container.RegisterType(typeof(Common.Contracts.Sql.ISqlInteractionHelperFactory), typeof(Common.Implementation.Sql.SqlInteractionHelperFactory));
            container.RegisterType(typeof(Common.Contracts.Sql.ISqlInstancesInteractor), typeof(Common.Implementation.Sql.SqlInstancesInteractor));
            container.RegisterType(typeof(Common.Contracts.Sql.IDatabaseAttachabilityCheckHelperFactory), typeof(Common.Implementation.Sql.DatabaseAttachabilityCheckHelperFactory));
            // The SQL service (attachability on demand and nightly, credentials, the Core's SQL instances), limited by the licence.
            host.AddService(typeof(Implementation.Sql.LimitedSqlService));
            // The Exchange checksum and mountability check queues.
            host.AddService(typeof(Implementation.Exchange.ChecksumChecks.Jobs.ChecksumCheckQueueService));
            host.AddService(typeof(Implementation.Exchange.MountabilityChecks.Jobs.MountabilityCheckQueueService));
            // The Oracle integrity check (dbv) and archive log truncation queues.
            host.AddService(typeof(Implementation.Oracle.IntegrityCheck.OracleIntegrityCheckQueueService));
            host.AddService(typeof(Implementation.Oracle.LogTruncation.OracleLogTruncationQueueService));
            // The mailbox restore's checks of Exchange database paths and its settings (restore server timeouts, binaries).
            container.RegisterType(typeof(global::MailboxRestore.Contracts.Exchange.IDatabaseFactory), typeof(global::MailboxRestore.Implementation.Exchange.DatabaseFactory));
            container.RegisterType(typeof(global::MailboxRestore.Contracts.Settings.IMrSettings), typeof(global::MailboxRestore.Implementation.Settings.MrSettings));
            // The Exchange service (per-agent settings, nightly checksum check, DLL download/upload) and the Oracle service
            // (integrity checks, log truncation, ARCHIVELOG mode, remount, settings).
            host.AddService(typeof(Implementation.Exchange.ExchangeService));
            host.AddService(typeof(Implementation.Oracle.OracleService));
            // The log truncation of the applications protected on the agents.
            host.AddService(typeof(Implementation.LogTruncation.LogTruncationService));
            // The mailbox restore (open Exchange databases of recovery points or paths, browse, search, restore items).
            host.AddService(typeof(Implementation.MailboxRestore.MailboxRestoreService));
        }
    }
}
