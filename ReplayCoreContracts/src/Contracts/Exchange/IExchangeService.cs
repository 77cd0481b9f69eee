/*
 * Exchange service of the Core, configured through ExchangeServiceConfiguration. It owns the
 * checksum and mountability check queues and exposes their settings, contents and entry lookups.
 * It also manages the Exchange DLLs needed for each server version, by finding, downloading and
 * uploading them for replication. Two events report finished checks: one per recovery point for
 * mountability, and one per agent for checksums.
 */
using System;
using System.Collections.Generic;
using Replay.Common.Contracts.FileTransferring;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Exchange.ChecksumChecks;
using Replay.Core.Contracts.Exchange.MountabilityChecks;
using Replay.Core.Contracts.NightlyJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Replication.Jobs;
using Replay.ServiceHost.Contracts.Services;

namespace Replay.Core.Contracts.Exchange
{
    public interface IExchangeService : IConfigurableService<ExchangeServiceConfiguration>
    {
        /// <summary>
        /// The args carry the recovery point, and whether the check was forced or retried.
        /// </summary>
        event EventHandler<RecoveryPointMountCheckedEventArgs> RecoveryPointMountChecked;

        event EventHandler<NightlyJobAgentEventArgs> ChecksumChecked;

        /// <summary>
        /// ExchangeServerVersions is a flags set, so several versions can be present at once; None
        /// means no DLLs.
        /// </summary>
        ExchangeServerVersions GetPresentExchangeDllsVersions();

        FileInformation GetFileInfoForExchangeDll(string fileName, ExchangeServerVersion exchangeServerVersion);

        /// <summary>
        /// Both Force methods take a recovery point id and return a Guid.
        /// </summary>
        Guid ForceChecksumCheck(string recoveryPointId);

        IChecksumCheckQueueEntry GetChecksumCheckQueueEntry(Guid entryId);

        /// <summary>
        /// Settings of the checksum queue; MaxQueueSize is 100 unless set.
        /// </summary>
        ChecksumCheckQueueServiceConfiguration ChecksumCheckQueueConfig { get; set; }

        ICollection<IChecksumCheckQueueEntry> ChecksumCheckQueueContents { get; }

        Guid ForceMountabilityCheck(string recoveryPointId);

        IMountabilityCheckQueueEntry GetMountabilityQueueEntry(Guid entryId);

        MountabilityCheckQueueServiceConfiguration MountabilityQueueConfig { get; set; }

        ICollection<IMountabilityCheckQueueEntry> MountabilityQueueContents { get; }

        void VerifyCredentials(BaseCredentials credentials, IProtectedAgent agent);

        /// <summary>
        /// Takes the agent and whether the check ran as a nightly job.
        /// </summary>
        void OnChecksumChecked(Guid agentId, bool isNightlyJob);

        void OnRecoveryPointMountChecked(RecoveryPointMountCheckedEventArgs args);

        IBackgroundJob GetExchangeDllDownloadJobForAgent(Guid agentId, ExchangeServerVersion exchangeVersion);

        IEnumerable<IRecoveryPoint> GetRecoveryPointsForNightlyChecksumChecking(IAgent agent);

        /// <summary>
        /// Builds the request that sends the DLLs in the given volume images to one slave Core.
        /// </summary>
        ReplicationUploadExchangeDllsJobRequest CreateUploadExchangeDllsRequest(Guid slaveCoreId, IEnumerable<IVolumeImage> volumeImagesToTransfer);

        DownloadExchangeDllsJobRequest CreateDownloadExchangeDllsRequest(IProtectedAgent agent, AgentMetadata metadata);
    }
}
