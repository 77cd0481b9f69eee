/*
 * Enumerates named rules under which background jobs count as incompatible, one member per
 * condition. None is the zero value and so the default. No flags attribute is declared and the
 * values are sequential, so each value stands for a single rule rather than a bitwise combination.
 */
namespace Replay.Core.Implementation.BackgroundJobs
{
    public enum JobIncompatibleRule
    {
        /// <summary>
        /// Only None has an explicit value. Each later member takes the next integer in declaration
        /// order: IncompatibleWithSameCloudService is 1 and
        /// IncompatibleWhileHyperVClusterNodesAreDeleting is 25. Inserting a member mid-list
        /// therefore shifts the value of every member after it.
        /// </summary>
        None = 0x0,
        IncompatibleWithSameCloudService,
        IncompatibleWithSameAzureTargetContainer,
        IncompatibleWithTheSameVirtualMachine,
        IncompatibleWithSameTargetLocationForVirtualBox,
        IncompatibleWithIntersectedVolumeImages,
        IncompatibleWithSameRepository,
        /// <summary>
        /// ForbiddenWithSameRepository (7) is a separate member from IncompatibleWithSameRepository
        /// (6), so the two values have to be handled apart.
        /// </summary>
        ForbiddenWithSameRepository,
        IncompatibleWorkWithSameAgent,
        IncompatibleWithSameAgentAndOldReplicationMode,
        IncompatibleWithSameAgentOrTargetAgentIsTheSame,
        IncompatibleWithSameAgentOrAgentSideAttachabilityDisabled,
        IncompatibleWhereRollupIncludesRelocateWithSameRepository,
        IncompatibleWhereTwoDownloadExchangeDllJobsWorkWithSameExchangeDlls,
        IncompatibleWhereJobsWorkWithSameAgentDuringAgentMigration,
        IncompatibleWhereReplicationJobAndDownloadExchangeDllsJobWorkWithSameExchangeDlls,
        IncompatibleWhereRemoteReplicationJobAndDownloadExchangeDllsJobWorkWithSameExchangeDlls,
        IncompatibleWhereTwoRemoteReplicationJobsWorkWithSameExchangeDlls,
        IncompatibleWhereJobsWorkWithSameAgentAndSlaveCore,
        IncompatibleWhereTwoBackupJobsCreateArchiveToTheSameLocation,
        IncompatibleWhereJobsWorkWithSameHyperVHost,
        IncompatibleInAnyCase,
        IncompatibleWherePendingJobNeverCanWorkDuringRunningJob,
        IncompatibleWhereHyperVRollbackRunningForAgentWithTheSameDiskId,
        IncompatibleWhereJobsWorkWithSameSharedVirtualDisk,
        IncompatibleWhileHyperVClusterNodesAreDeleting
    }
}
