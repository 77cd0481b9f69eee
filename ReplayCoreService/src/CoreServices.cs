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
            // P0: what the dependency injector hands every background job, the file system as jobs and validators use it, and the system calls.
            container.RegisterType(typeof(Replay.Common.Implementation.Utilities.RateCalculation.IRateCalculatorFactory), typeof(Replay.Common.Implementation.Utilities.RateCalculation.RateCalculatorFactory));
            container.RegisterType(typeof(Replay.Common.Implementation.Utilities.IOWrappers.IIOFacade), typeof(Replay.Common.Implementation.Utilities.IOWrappers.IOFacade));
            container.RegisterType(typeof(Replay.Common.Contracts.Win32Api.IWin32), typeof(Replay.Common.Implementation.Win32Api.Win32));
            container.RegisterType(typeof(Replay.Core.Contracts.Utilities.IDependencyInjector), typeof(Replay.Core.Implementation.Utilities.DependencyInjector));
            container.RegisterType(typeof(Replay.Core.Implementation.AutoReporting.IAutoReportRegister), typeof(Replay.Core.Implementation.AutoReporting.AutoReportRegister));
            container.RegisterSingleton(typeof(Replay.Core.Implementation.BackgroundJobs.BackgroundJobsOrganizer));
            // P6: the transfer settings kept with the Core's configuration backups.
            host.AddService(typeof(Replay.Core.Implementation.Transfer.TransferBackupableService));
            // P2: the trace logs that can be switched on for a while.
            host.AddService(typeof(Replay.Core.Implementation.Logging.LoggingService));
            // P2: readable texts of job and service errors.
            container.RegisterType(typeof(Replay.Core.Contracts.Diagnostics.IExceptionBeautifier), typeof(Replay.Core.Implementation.Diagnostics.ExceptionBeautifier));
            // P1: the agents the Core knows and the agent events, one instance each for all their interfaces.
            container.RegisterSingleton(typeof(Replay.Core.Implementation.Agents.AgentsStorage));
            container.RegisterSingleton(typeof(Replay.Core.Implementation.Agents.AgentsServiceEvents));
            // P1: the Core's own settings (display name, clean-stop tracking) and metadata (its id kept in the configuration).
            host.AddService(typeof(Replay.Core.Implementation.Cores.CoreSettingsService));
            container.RegisterSingleton(typeof(Replay.Core.Implementation.Metadata.CoreMetadataService));
            // P1: agent helpers handed to the agents services, and the Foglight console links.
            container.RegisterType(typeof(Replay.Core.Contracts.Agents.IAgentDiagnosticsService), typeof(Replay.Core.Implementation.Agents.AgentDiagnosticsService));
            container.RegisterType(typeof(Replay.Core.Implementation.Agents.IAgentDisplayNameComposer), typeof(Replay.Core.Implementation.Agents.AgentDisplayNameComposer));
            container.RegisterType(typeof(Replay.Core.Implementation.Agents.IAgentNameSelector), typeof(Replay.Core.Implementation.Agents.AgentNameSelector));
            container.RegisterType(typeof(Replay.Core.Implementation.Agents.IAgentNotFoundExceptionFactory), typeof(Replay.Core.Implementation.Agents.AgentNotFoundExceptionFactory));
            container.RegisterType(typeof(Replay.Core.Implementation.Agents.IAgentsLocksProvider), typeof(Replay.Core.Implementation.Agents.AgentsLocksProvider));
            container.RegisterSingleton(typeof(Replay.Core.Implementation.Agents.AgentsValidationHelper));
            container.RegisterSingleton(typeof(Replay.Core.Implementation.Agents.Cache.AgentCacheService));
            container.RegisterType(typeof(Replay.Core.Implementation.Agents.IBatchProtectionPauseManager), typeof(Replay.Core.Implementation.Agents.BatchProtectionPauseManager));
            host.AddService(typeof(Replay.Core.Implementation.Foglight.FoglightService));
            // P1: the call-home settings embedded in exported virtual machines, and the answer to their calls.
            container.RegisterType(typeof(Replay.Agent.Contracts.CoreCallback.ICoreCallbackServiceConfigurationFactory), typeof(Replay.Core.Implementation.CoreCallback.CoreCallbackServiceConfigurationFactory));
            container.RegisterType(typeof(Replay.Core.Contracts.CoreCallback.ICoreCallbackService), typeof(Replay.Core.Implementation.CoreCallback.CoreCallbackService));
            // P1: which operating systems each kind of machine may run.
            container.RegisterType(typeof(Replay.Core.Contracts.Agents.ICompatibleOperatingSystemsProvider), typeof(Replay.Core.Implementation.Agents.CompatibleOperatingSystemsProvider));
            // P1: cache item policies that refresh metadata entries when they fall due.
            container.RegisterType(typeof(Replay.Common.Contracts.Cache.IPolicyFactory), typeof(Replay.Common.Implementation.Cache.PolicyFactory));
            container.RegisterType(typeof(Replay.Common.Contracts.Cache.IMonitorFactory), typeof(Replay.Common.Implementation.Cache.MonitorFactory));
            // P1: authenticated clients to remote Cores (replication).
            container.RegisterType(typeof(Replay.Core.Implementation.Cores.ICoreClientFactory), typeof(Replay.Core.Implementation.Cores.CoreClientFactory));
            // P1: the settings of saving the Core state on a schedule.
            host.AddService(typeof(Replay.Core.Implementation.PersistCoreState.PersistCoreStateService));

            // P3: repositories (repository service events shared by their raiser and listeners, repository state checks,
            // temporary local accounts for Replay Engine mounts).
            container.RegisterSingleton(typeof(Replay.Core.Implementation.Repositories.RepositoryServiceEventsMediator));
            container.RegisterType(typeof(Replay.Core.Contracts.Repositories.IRepositoryStateChecker), typeof(Replay.Core.Implementation.Repositories.RepositoryStateChecker));
            container.RegisterType(typeof(Replay.Core.Contracts.EphemeralAccounts.IEphemeralAccountsService), typeof(Replay.Core.Implementation.ReplayEngine.EphemeralAccountsService));
            container.RegisterType(typeof(Replay.Core.Implementation.ReplayEngine.IReplayEngineSocketServer), typeof(Replay.Core.Implementation.ReplayEngine.ReplayEngineSocketServer));
            // P3: the dedupe volume engine (one per process, it keeps the mounted volumes), its performance-logging settings,
            // repository file system caches, version delete helpers and staging areas.
            container.RegisterSingleton(typeof(Replay.Core.Implementation.DedupeVolumeManager.DedupeVolumeManager));
            host.AddService(typeof(Replay.Core.Implementation.DedupeVolumeManager.DvmPerformanceLoggingService));
            container.RegisterType(typeof(Replay.Core.Contracts.Repositories.Caching.IRepositoryFileSystemCachingService), typeof(Replay.Core.Implementation.Repositories.Caching.RepositoryFileSystemCachingService));
            container.RegisterType(typeof(Replay.Core.Implementation.DeferredDelete.Contracts.IFileVersionDeleteHelperFactory), typeof(Replay.Core.Implementation.DeferredDelete.Implementation.FileVersionDeleteHelperFactory));
            container.RegisterType(typeof(Replay.Core.Implementation.Repositories.FileAbstraction.IStagingAreaStorageFactory), typeof(Replay.Core.Implementation.Repositories.FileAbstraction.StagingAreaStorageFactory));
            container.RegisterType(typeof(Replay.Core.Implementation.Repositories.IStagingAreaFactory), typeof(Replay.Core.Implementation.Repositories.StagingAreaFactory));

            // P4: O3E (pooled record buffers, unmanaged packet memory, direct replication connections)
            container.RegisterType(typeof(Core.Contracts.Buffers.IBufferService), typeof(Implementation.Buffers.BufferService));
            container.RegisterType(typeof(Common.Containers.Contracts.Memory.IMemoryAllocator), typeof(Common.Containers.Implementation.Memory.MemoryAllocator));
            container.RegisterType(typeof(Core.Contracts.O3E.Phantom.IIncompleteBuilderHolderService), typeof(Implementation.O3E.Phantom.VolumeSnapshot.IncompleteBuilderHolderService));
            container.RegisterType(typeof(Common.Implementation.HashAlgorithms.IHashAlgorithmsFactory), typeof(Common.Implementation.HashAlgorithms.HashAlgorithmsFactory));
            container.RegisterType(typeof(Implementation.O3E.Phantom.DirectReplication.IO3EMasterConnectionFactory), typeof(Implementation.O3E.Phantom.DirectReplication.O3EMasterConnectionFactory));

            // P5: recovery points (retention timeline, mountability checks)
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
            // P5: the recovery point catalog (one instance for the Core) and the factory of its recovery points.
            container.RegisterType(typeof(Implementation.RecoveryPoints.IRecoveryPointsFactory), typeof(Implementation.RecoveryPoints.RecoveryPointsFactory));
            container.RegisterSingleton(typeof(Implementation.RecoveryPoints.RecoveryPointsStorage));
            // P9: vSphere (ESXi/vCenter connections, the virtual disk library)
            container.RegisterType(typeof(Common.Contracts.Virtualization.VddkApi.IVddkApiFactory), typeof(Common.VddkApi.Implementation.VddkApiFactory));
            container.RegisterType(typeof(Common.Implementation.Virtualization.VSphereApi.IEsxServerFactory), typeof(Common.Implementation.Virtualization.VSphereApi.EsxServerFactory));
            container.RegisterType(typeof(Common.Implementation.Virtualization.Vmdk.IVmdkVirtualDiskFactory), typeof(Common.Implementation.Virtualization.Vmdk.VmdkVirtualDiskFactory));
            container.RegisterType(typeof(Contracts.VSphere.IEsxAgentsService), typeof(Implementation.VSphere.EsxAgentsService));
            host.AddService(typeof(Implementation.VSphere.VSphereService));
            // P6: transfer, archive and rollback (the archive's on-disk hash, the hashes of transferred blocks)
            container.RegisterType(typeof(Implementation.Backup.DiskHash.Factories.IArchiveHashFactory), typeof(Implementation.Backup.DiskHash.Factories.ArchiveHashFactory));
            container.RegisterType(typeof(Implementation.Backup.DiskHash.Factories.IHashIndexFactory<>), typeof(Implementation.Backup.DiskHash.Factories.HashIndexFactory<>));
            container.RegisterType(typeof(Implementation.Backup.DiskHash.Factories.IDataWriterFactory<,>), typeof(Implementation.Backup.DiskHash.Factories.DataWriterFactory<,>));
            container.RegisterType(typeof(Implementation.Backup.ICircularBufferFactory), typeof(Implementation.Backup.CircularBufferFactory));
            container.RegisterType(typeof(Common.Contracts.Hash.IHashCalculator), typeof(Common.Implementation.Hash.Md5HashCalculator));
            container.RegisterType(typeof(Contracts.Transfer.IIncompatibleProductsProvider), typeof(Implementation.Transfer.IncompatibleProductsProvider));
            container.RegisterType(typeof(Implementation.Backup.Writer.IDataBlockCacheFactory), typeof(Implementation.Backup.DataBlockCacheFactory));
            container.RegisterType(typeof(Implementation.Transfer.IConfigReadingHelperFactory), typeof(Implementation.Transfer.ConfigReadingHelperFactory));
            container.RegisterType(typeof(Implementation.Rollback.IRemountDatabasesService), typeof(Implementation.Rollback.RemountDatabasesService));

            // P7: replication and cloud
            container.RegisterType(typeof(Common.Contracts.Settings.IApplicationConfigService), typeof(Common.Implementation.Settings.ApplicationConfigService));
            container.RegisterType(typeof(Common.Contracts.ApplicationId.IApplicationIdService), typeof(Common.Implementation.ApplicationId.ApplicationIdService));
            container.RegisterType(typeof(Contracts.CloudCommunication.ICloudCertificateService), typeof(Implementation.CloudCommunication.CloudCertificateService));
            host.AddService(typeof(Implementation.CloudCommunication.CloudCommunicationConfigurationService));
            container.RegisterType(typeof(Implementation.GlobalSync.IUsedVolumeImageIdsRegistry), typeof(Implementation.GlobalSync.UsedVolumeImageIdsRegistry));
            host.AddService(typeof(Implementation.Cloud.CloudRegionsProvider));
            container.RegisterType(typeof(Implementation.GlobalSync.IVolatileVolumeImagesRegistryService), typeof(Implementation.GlobalSync.VolatileVolumeImagesRegistryService));
            container.RegisterType(typeof(Common.Contracts.FileTransferring.IFileUploaderFactory), typeof(Common.Implementation.FileTransferring.FileUploaderFactory));
            container.RegisterType(typeof(Common.Contracts.FileTransferring.IFileDownloaderFactory), typeof(Common.Implementation.FileTransferring.FileDownloaderFactory));

            // P2: jobs, events and reports (schedulers of configured entries, the job info serializer, job completion
            // events, event texts and types, syslog senders, e-mail sending, the SNMP object store).
            container.RegisterType(typeof(Implementation.Scheduling.ICommandsScheduler), typeof(Implementation.Scheduling.CommandsScheduler));
            container.RegisterSingleton(typeof(Implementation.Scheduling.ApplicationScheduler));
            container.RegisterType(typeof(Implementation.BackgroundJobs.IBackgroundJobInfoSerializer), typeof(Implementation.BackgroundJobs.BackgroundJobInfoSerializer));
            container.RegisterSingleton(typeof(Implementation.BackgroundJobs.EventsGeneration.BackgroundJobEventGenerator));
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
            // P2: reports (rendering, the command of each report kind, reports made in the background).
            container.RegisterType(typeof(Replay.Reporting.Implementation.IReportDocumentBuilder), typeof(Replay.Reporting.Implementation.ReportDocumentBuilder));
            container.RegisterType(typeof(Implementation.Reporting.IReportCommandsFactory), typeof(Implementation.Reporting.ReportCommandsFactory));
            container.RegisterSingleton(typeof(Implementation.Reporting.DoneReportsStorage));
            container.RegisterType(typeof(Implementation.Reporting.IReportBuilder), typeof(Implementation.Reporting.ReportBuilder));

            // P8: network names, Hyper-V WMI connections and failover clusters, the SQLite database clients.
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
            container.RegisterType(typeof(global::DatabaseClient.Contracts.DatabaseClient.IDatabaseClientProvider), typeof(global::DatabaseClient.Implementation.DatabaseClient.DatabaseClientProvider));

            // P11: clients of the licence portal (phone home).
            container.RegisterType(typeof(Implementation.Licensing.IPhoneHomeClientFactory), typeof(Implementation.Licensing.PhoneHomeClientFactory));
            // P11: the limitations of the edition in use, one instance for all limited services.
            container.RegisterType(typeof(Contracts.Limitation.IVersionLimitationManager), typeof(Implementation.Limitation.VersionLimitationManager));
            // P11: repository sizes and usage totals, and the licensed repository space still unused.
            container.RegisterType(typeof(Contracts.Limitation.IRepositorySizeCalculator), typeof(Implementation.Limitation.RepositorySizeCalculator));
            container.RegisterType(typeof(Contracts.License.ILicenseSpaceProvider), typeof(Implementation.Limitation.LicenseSpaceProvider));
            // P11: the folders of a boot CD build, by Windows PE type.
            container.RegisterType(typeof(Implementation.BootCdBuilder.Jobs.JobManagement.IWorkingPathsProviderFactory), typeof(Implementation.BootCdBuilder.Jobs.JobManagement.WorkingPathsProviderFactory));
        }
    }
}
