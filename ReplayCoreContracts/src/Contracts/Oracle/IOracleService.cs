/*
 * Declares the core's Oracle operations. These cover reading and writing core-wide and per-agent
 * nightly settings, and starting truncation, archive-log-mode and remount jobs. They also cover
 * queuing integrity checks and reading or saving an agent's Oracle credentials, TNS names and
 * metadata. The job-starting methods return an IBackgroundJob to follow. StartDatabaseVerify
 * returns nothing, so the queue contents and the OracleIntegrityChecked event are this contract's
 * ways to observe those checks.
 */
using System;
using System.Collections.Generic;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Metadata.Oracle;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.NightlyJobs;
using Replay.Core.Contracts.Oracle.EnableArchiveLogMode;
using Replay.Core.Contracts.Oracle.IntegrityCheck;
using Replay.Core.Contracts.Oracle.LogTruncation;
using Replay.Core.Contracts.Oracle.Remount;

namespace Replay.Core.Contracts.Oracle
{
    public interface IOracleService
    {
        event EventHandler<NightlyJobAgentEventArgs> OracleIntegrityChecked;

        OracleIntegrityCheckQueueServiceConfiguration OracleIntegrityCheckQueueConfig { get; set; }

        ICollection<IOracleIntegrityCheckQueueEntry> OracleIntegrityCheckQueueContents { get; }

        OracleIntegrityCheckSettings GetOracleIntegrityCheckSettings();

        OracleLogTruncationSettings GetOracleLogTruncationSettings();

        void SetOracleIntegrityCheckSettings(OracleIntegrityCheckSettings settings);

        void SetOracleLogTruncationSettings(OracleLogTruncationSettings settings);

        /// <summary>
        /// The per-agent settings methods take the agent as a Guid. The credential, VSS-writer and
        /// metadata methods further down take it as a String, so callers must pass the id in the
        /// form each method expects.
        /// </summary>
        void SetAgentOracleLogTruncationSettings(Guid agentId, AgentOracleLogTruncationSettings settings);

        void SetAgentOracleIntegrityCheckSettings(Guid agentId, AgentOracleIntegrityCheckSettings settings);

        IBackgroundJob TruncateLogs(OracleLogTruncationJobRequest request);

        IBackgroundJob EnableArchiveLogMode(EnableArchiveLogModeJobRequest request);

        IBackgroundJob RemountDatabases(OracleRemountJobRequest request);

        void StartDatabaseVerify(OracleIntegrityCheckJobRequest request);

        void OnOracleIntegrityChecked(Guid agentId, Boolean isNightlyJob);

        StringCollection GetOracleTnsNames(Guid agentId, String oracleHomeName);

        Boolean VerifyOracleInstanceCredentials(Guid agentId, InstanceCredentials credentials);

        void SaveOracleInstanceCredentials(String agentId, InstanceCredentials credentials);

        void IncludeOracleVssWriter(String agentId);

        OracleMetadata GetAgentOracleMetadata(String agentId);

        OracleMetadataExtended GetAgentOracleMetadataExtended(String agentId);
    }
}
