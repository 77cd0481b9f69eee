/*
 * Creates the reporting component for each kind of background job, passing the owning job and any
 * job-specific details to that component's constructor. Every method returns its new instance
 * through GetInitialized, so each component goes through the dependency injector before it is
 * handed out. The plain component gets a null event map, while the specialised ones take details
 * such as recovery point names, agent ids, volume names or totals.
 */
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Utilities;
using Replay.Core.Implementation.Appliance.Jobs;
using Replay.Core.Implementation.AutomaticUpdate;
using Replay.Core.Implementation.Backup.Checks;
using Replay.Core.Implementation.Backup.Jobs;
using Replay.Core.Implementation.BootCdBuilder.Jobs;
using Replay.Core.Implementation.Cloud.Deployment;
using Replay.Core.Implementation.DedupeVolumeManager.Jobs;
using Replay.Core.Implementation.Diagnostics;
using Replay.Core.Implementation.Events;
using Replay.Core.Implementation.Exchange.ChecksumChecks.Jobs;
using Replay.Core.Implementation.Exchange.MountabilityChecks.Jobs;
using Replay.Core.Implementation.FileSearch.Jobs;
using Replay.Core.Implementation.Oracle.EnableArchiveLogMode;
using Replay.Core.Implementation.Oracle.IntegrityCheck;
using Replay.Core.Implementation.Oracle.LogTruncation;
using Replay.Core.Implementation.Oracle.Remount;
using Replay.Core.Implementation.RecoveryPoints.RepositoryOptimization;
using Replay.Core.Implementation.Replication.Jobs;
using Replay.Core.Implementation.Rollback;
using Replay.Core.Implementation.Rollup;
using Replay.Core.Implementation.Sql;
using Replay.Core.Implementation.Tapes.Backup;
using Replay.Core.Implementation.Transfer;
using System;

namespace Replay.Core.Implementation.BackgroundJobs.EventsGeneration
{
    public class BackgroundJobReportingComponentsFactory : IBackgroundJobReportingComponentsFactory
    {
        /// <summary>
        /// Used only to initialize each component after it is constructed.
        /// </summary>
        private readonly IDependencyInjector _dependencyInjector;

        public BackgroundJobReportingComponentsFactory(IDependencyInjector dependencyInjector)
        {
            _dependencyInjector = dependencyInjector;
        }

        public IBackgroundJobReportingComponent CreateBackgroundJobReportingComponent(IBackgroundJob owner)
        {
            // The second constructor argument is the event-type map that
            // ChildBackgroundJobReportingComponent fills in; here it is left null.
            return GetInitialized(new BackgroundJobReportingComponent(owner, null));
        }

        public IBackgroundJobReportingComponent CreateBootCdBuilderJobReportingComponent(IBackgroundJob owner)
        {
            // Most kinds need only the owning job; the component type alone sets what is reported.
            return GetInitialized(new BootCdBuilderJobReportingComponent(owner));
        }

        public IBackgroundJobReportingComponent CreateBackupJobReportingComponent(IBackgroundJob owner)
        {
            return GetInitialized(new BackupJobReportingComponent(owner));
        }

        public IBackgroundJobReportingComponent CreateRestoreJobReportingComponent(IBackgroundJob owner)
        {
            return GetInitialized(new RestoreJobReportingComponent(owner));
        }

        public IBackgroundJobReportingComponent CreateCheckBackupJobReportingComponent(IBackgroundJob owner)
        {
            return GetInitialized(new CheckBackupJobReportingComponent(owner));
        }

        public IBackgroundJobReportingComponent CreateAutoUpdateJobReportingComponent(IBackgroundJob owner)
        {
            return GetInitialized(new AutoUpdateJobReportingComponent(owner));
        }

        public IBackgroundJobReportingComponent CreateAutoUpdateJobDownloadPackageReportingComponent(IBackgroundJob owner)
        {
            return GetInitialized(new AutoUpdateJobDownloadPackageReportingComponent(owner));
        }

        public IBackgroundJobReportingComponent CreateAgentAttachabilityJobReportingComponent(IBackgroundJob owner)
        {
            return GetInitialized(new AgentAttachabilityJobReportingComponent(owner));
        }

        public IBackgroundJobReportingComponent CreateAgentRollupJobReportingComponent(IBackgroundJob owner)
        {
            return GetInitialized(new AgentRollupJobReportingComponent(owner));
        }

        public IBackgroundJobReportingComponent CreateDatabaseAttachabilityJobReportingComponent(IBackgroundJob owner)
        {
            return GetInitialized(new DatabaseAttachabilityJobReportingComponent(owner));
        }

        public IBackgroundJobReportingComponent CreateRemoteReplicationJobReportingComponent(IBackgroundJob owner)
        {
            return GetInitialized(new RemoteReplicationJobReportingComponent(owner));
        }

        public IBackgroundJobReportingComponent CreateReplicationJobReportingComponent(IBackgroundJob owner)
        {
            return GetInitialized(new ReplicationJobReportingComponent(owner));
        }

        public IBackgroundJobReportingComponent CreateChecksumCheckJobReportingComponent(IBackgroundJob owner, string recoveryPointName)
        {
            // The recovery point name is passed through unchanged; the mountability, attachability
            // and Oracle integrity methods below take it the same way.
            return GetInitialized(new ChecksumCheckJobReportingComponent(owner, recoveryPointName));
        }

        public IBackgroundJobReportingComponent CreateMountabilityCheckJobReportingComponent(IBackgroundJob owner, string recoveryPointName)
        {
            return GetInitialized(new MountabilityCheckJobReportingComponent(owner, recoveryPointName));
        }

        public IBackgroundJobReportingComponent CreateRecoveryPointAttachabilityJobReportingComponent(IBackgroundJob owner, string recoveryPointName)
        {
            return GetInitialized(new RecoveryPointAttachabilityJobReportingComponent(owner, recoveryPointName));
        }

        public IBackgroundJobReportingComponent CreateOracleIntegrityCheckJobReportingComponent(IBackgroundJob owner, string recoveryPointName)
        {
            return GetInitialized(new OracleIntegrityCheckJobReportingComponent(owner, recoveryPointName));
        }

        public IBackgroundJobReportingComponent CreateOracleEnableArchiveLogModeJobReportingComponent(IBackgroundJob owner, string agentId)
        {
            // The agent id arrives as a string and is handed on unchanged; the remount and log
            // truncation methods below do the same.
            return GetInitialized(new OracleEnableArchiveLogModeJobReportingComponent(owner, agentId));
        }

        public IBackgroundJobReportingComponent CreateOracleRemountJobReportingComponent(IBackgroundJob owner, string agentId)
        {
            return GetInitialized(new OracleRemountJobReportingComponent(owner, agentId));
        }

        public IBackgroundJobReportingComponent CreateOracleLogTruncationJobReportingComponent(IBackgroundJob owner, string agentId)
        {
            return GetInitialized(new OracleLogTruncationJobReportingComponent(owner, agentId));
        }

        /// <summary>
        /// Takes a parent job rather than a plain one, so only jobs that implement
        /// IParentBackgroundJob can get this component; volumeNames is a single string.
        /// </summary>
        public IBackgroundJobReportingComponent CreateTransferJobReportingComponent(IParentBackgroundJob owner, string volumeNames)
        {
            return GetInitialized(new TransferJobReportingComponent(owner, volumeNames));
        }

        public IBackgroundJobReportingComponent CreateNightlyAttachabilityJobReportingComponent(IBackgroundJob owner, bool isKnownChildJobsFailure)
        {
            // The flag is stored by the component; the factory does not check it.
            return GetInitialized(new NightlyAttachabilityJobReportingComponent(owner, isKnownChildJobsFailure));
        }

        public IBackgroundJobReportingComponent CreateVolumeTransferJobReportingComponent(IBackgroundJob owner, bool isBaseImage, ulong totalWork)
        {
            // totalWork is unsigned, so a negative work amount cannot reach the component.
            return GetInitialized(new VolumeTransferJobReportingComponent(owner, isBaseImage, totalWork));
        }

        public IBackgroundJobReportingComponent CreateRollbackJobReportingComponent(IBackgroundJob owner, string volumeNames, DateTime recoveryPointTime, AgentIdsCollection agentIds)
        {
            // Same four arguments as the recovery-instance rollback below; the two methods differ
            // only in the component type they create, so a caller picks the behaviour by picking
            // the method.
            return GetInitialized(new RollbackJobReportingComponent(owner, volumeNames, recoveryPointTime, agentIds));
        }

        public IBackgroundJobReportingComponent CreateRollbackToRecoveryInstanceReportingComponent(IBackgroundJob owner, string volumeNames, DateTime recoveryPointTime, AgentIdsCollection agentIds)
        {
            return GetInitialized(new RollbackToRecoveryInstanceReportingComponent(owner, volumeNames, recoveryPointTime, agentIds));
        }

        public IBackgroundJobReportingComponent CreatePersistDedupeCacheReportingComponent(IBackgroundJob owner, string coreDisplayName, string targetDiskName, string requiredStorageSpace, string primaryPath, string secondaryPath)
        {
            // Five string arguments are passed by position, so swapping two at a call site still
            // compiles but gives the component the wrong values.
            return GetInitialized(new PersistDedupeCacheJobReportingComponent(owner, coreDisplayName, targetDiskName, requiredStorageSpace, primaryPath, secondaryPath));
        }

        public IBackgroundJobReportingComponent CreateDeleteBootCdTemporaryFilesJobReportingComponent(IBackgroundJob owner)
        {
            return GetInitialized(new DeleteBootCdTemporaryFilesJobReportingComponent(owner));
        }

        public IBackgroundJobReportingComponent CreateCollectServerLogsJobReportingComponent(IBackgroundJob owner)
        {
            return GetInitialized(new CollectServerLogsJobReportingComponent(owner));
        }

        public IBackgroundJobReportingComponent CreateOptimizationJobReportingComponent(IBackgroundJob owner, Guid repositoryId, string repositoryName)
        {
            // Both the repository id and its name go to the component; the factory does not check
            // that they belong together.
            return GetInitialized(new OptimizationJobReportingComponent(owner, repositoryId, repositoryName));
        }

        public IBackgroundJobReportingComponent CreateTapeBackupJobReportingComponent(IBackgroundJob owner)
        {
            return GetInitialized(new TapeBackupJobReportingComponent(owner));
        }

        public IBackgroundJobReportingComponent CreateCreateBmrUsbKeyJobReportingComponent(IBackgroundJob owner)
        {
            return GetInitialized(new CreateBmrUsbKeyJobReportingComponent(owner));
        }

        public IBackgroundJobReportingComponent CreateFileSearchJobReportingComponent(IParentBackgroundJob owner)
        {
            // Like the file restore component below, this requires a parent job as owner.
            return GetInitialized(new FileSearchJobReportingComponent(owner));
        }

        public IBackgroundJobReportingComponent CreateFileRestoreJobReportingComponent(IParentBackgroundJob owner)
        {
            return GetInitialized(new FileRestoreJobReportingComponent(owner));
        }

        public IBackgroundJobReportingComponent CreateDeployCloudVirtualMachineJobReportingComponent(IBackgroundJob owner, string cloudType)
        {
            // cloudType is a free-form string passed through without checks.
            return GetInitialized(new DeployCloudVirtualMachineJobReportingComponent(owner, cloudType));
        }

        /// <summary>
        /// Injection runs on the instance after its constructor has finished, so values supplied by
        /// the injector are not there while the constructor runs; the same instance is returned.
        /// </summary>
        private IBackgroundJobReportingComponent GetInitialized(IBackgroundJobReportingComponent component)
        {
            _dependencyInjector.InitializeObject(component);
            return component;
        }
    }
}
