using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.Encryption;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.Backup.Jobs
{
    /// <summary>
    /// The part of the archive job that the first commit does not hold: its summary and the
    /// information about this Core that each segment carries.
    /// </summary>
    public partial class BackupJob
    {
        /// <summary>
        /// The summary names how many machines go where; it is written again when the job is sent
        /// on to a new location (the next segment).
        /// </summary>
        private void UpdateJobSummary()
        {
            var agentNames = Request.AgentIds
                .Where(agentId => AgentsProvider.AllKnownAgents.ContainsKey(agentId))
                .Select(agentId => AgentsProvider.AllKnownAgents[agentId].DisplayName);

            Summary = SafeFormatter.Format(
                BackupLocalization.Culture,
                BackupLocalization.SummaryAgentsBackup,
                Request.AgentIds.Count,
                BackupOrSeedDriveCopying,
                GetArchivePathes,
                string.Join(", ", agentNames));
        }

        /// <summary>
        /// This Core's id and name, with the exported encryption keys of the images (images
        /// without a key name none).
        /// </summary>
        private FixedCoreInformation GetCoreInfo(IEnumerable<string> encryptionKeyIds)
        {
            var keys = new Dictionary<string, SerializedExportedKey>();
            foreach (var keyId in encryptionKeyIds.Where(id => !string.IsNullOrEmpty(id)).Distinct())
            {
                keys[keyId] = EncryptionKeyService.ExportKeySerialized(keyId);
            }

            return new FixedCoreInformation
            {
                Id = CoreId,
                DisplayName = Environment.MachineName,
                HostName = Environment.MachineName,
                EncryptionKeys = keys
            };
        }
    }
}
