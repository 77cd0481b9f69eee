/*
 * Declares a factory contract that hands out an IBackgroundJobReportingComponent for a given
 * background job. It has one method per job kind, so each caller asks for the variant that matches
 * its work. Every method takes the owning job first. Most need nothing else, while others also
 * take context fixed when the component is created, such as a recovery point name, an agent id,
 * volume names, a work total or a repository's identity.
 */
using Replay.Core.Contracts.BackgroundJobs;

namespace Replay.Core.Implementation.BackgroundJobs.EventsGeneration
{
	public interface IBackgroundJobReportingComponentsFactory
	{
		/// <summary>
		/// The general-purpose variant takes only the owner, unlike the job-specific methods below
		/// that carry extra context.
		/// </summary>
		IBackgroundJobReportingComponent CreateBackgroundJobReportingComponent(IBackgroundJob owner);

		IBackgroundJobReportingComponent CreateBootCdBuilderJobReportingComponent(IBackgroundJob owner);

		IBackgroundJobReportingComponent CreateBackupJobReportingComponent(IBackgroundJob owner);

		IBackgroundJobReportingComponent CreateRestoreJobReportingComponent(IBackgroundJob owner);
		
		IBackgroundJobReportingComponent CreateCheckBackupJobReportingComponent(IBackgroundJob owner);

		IBackgroundJobReportingComponent CreateAutoUpdateJobReportingComponent(IBackgroundJob owner);

		IBackgroundJobReportingComponent CreateAutoUpdateJobDownloadPackageReportingComponent(IBackgroundJob owner);

		IBackgroundJobReportingComponent CreateAgentAttachabilityJobReportingComponent(IBackgroundJob owner);

		IBackgroundJobReportingComponent CreateAgentRollupJobReportingComponent(IBackgroundJob owner);

		IBackgroundJobReportingComponent CreateDatabaseAttachabilityJobReportingComponent(IBackgroundJob owner);

		IBackgroundJobReportingComponent CreateRemoteReplicationJobReportingComponent(IBackgroundJob owner);

		IBackgroundJobReportingComponent CreateReplicationJobReportingComponent(IBackgroundJob owner);

		/// <summary>
		/// These four take the recovery point's name, while the three Oracle methods after them
		/// take an agent id instead; both are passed as plain strings.
		/// </summary>
		IBackgroundJobReportingComponent CreateChecksumCheckJobReportingComponent(IBackgroundJob owner, string recoveryPointName);
		IBackgroundJobReportingComponent CreateMountabilityCheckJobReportingComponent(IBackgroundJob owner, string recoveryPointName);
		IBackgroundJobReportingComponent CreateRecoveryPointAttachabilityJobReportingComponent(IBackgroundJob owner, string recoveryPointName);
		IBackgroundJobReportingComponent CreateOracleIntegrityCheckJobReportingComponent(IBackgroundJob owner, string recoveryPointName);
        IBackgroundJobReportingComponent CreateOracleLogTruncationJobReportingComponent(IBackgroundJob owner, string agentId);
        IBackgroundJobReportingComponent CreateOracleEnableArchiveLogModeJobReportingComponent(IBackgroundJob owner, string agentId);
		IBackgroundJobReportingComponent CreateOracleRemountJobReportingComponent(IBackgroundJob owner, string agentId);
		/// <summary>
		/// Transfer, file search and file restore take an IParentBackgroundJob rather than an
		/// IBackgroundJob, and the transfer variant also gets its volume names as a single string.
		/// </summary>
		IBackgroundJobReportingComponent CreateTransferJobReportingComponent(IParentBackgroundJob owner, string volumeNames);
		IBackgroundJobReportingComponent CreateFileSearchJobReportingComponent(IParentBackgroundJob owner);
		IBackgroundJobReportingComponent CreateFileRestoreJobReportingComponent(IParentBackgroundJob owner);
		/// <summary>
		/// Unlike the others, this variant takes a flag fixed at creation, isKnownChildJobsFailure,
		/// as its only extra context.
		/// </summary>
		IBackgroundJobReportingComponent CreateNightlyAttachabilityJobReportingComponent(IBackgroundJob owner, bool isKnownChildJobsFailure);
        /// <summary>
        /// totalWork is a ulong, so the smallest total a caller can pass is zero.
        /// </summary>
        IBackgroundJobReportingComponent CreateVolumeTransferJobReportingComponent(IBackgroundJob owner, bool isBaseImage, ulong totalWork);
		/// <summary>
		/// Both rollback variants take identical parameters: volume names as one string, the
		/// recovery point time and the affected agent ids.
		/// </summary>
		IBackgroundJobReportingComponent CreateRollbackJobReportingComponent(IBackgroundJob owner, string volumeNames, System.DateTime recoveryPointTime, Contracts.Agents.AgentIdsCollection agentIds);
		IBackgroundJobReportingComponent CreateRollbackToRecoveryInstanceReportingComponent(IBackgroundJob owner, string volumeNames, System.DateTime recoveryPointTime, Contracts.Agents.AgentIdsCollection agentIds);
		/// <summary>
		/// Every extra value here is a string, including requiredStorageSpace, so the caller must
		/// format any size before this call.
		/// </summary>
		IBackgroundJobReportingComponent CreatePersistDedupeCacheReportingComponent(IBackgroundJob owner, string coreDisplayName, string targetDiskName, string requiredStorageSpace,  string primaryPath, string secondaryPath);
        IBackgroundJobReportingComponent CreateDeleteBootCdTemporaryFilesJobReportingComponent(IBackgroundJob owner);
        IBackgroundJobReportingComponent CreateCollectServerLogsJobReportingComponent(IBackgroundJob owner);
        IBackgroundJobReportingComponent CreateOptimizationJobReportingComponent(IBackgroundJob owner, System.Guid repositoryId, string repositoryName);
        IBackgroundJobReportingComponent CreateTapeBackupJobReportingComponent(IBackgroundJob owner);
		IBackgroundJobReportingComponent CreateCreateBmrUsbKeyJobReportingComponent(IBackgroundJob owner);
        IBackgroundJobReportingComponent CreateDeployCloudVirtualMachineJobReportingComponent(IBackgroundJob owner, string cloudType);
    }
}
