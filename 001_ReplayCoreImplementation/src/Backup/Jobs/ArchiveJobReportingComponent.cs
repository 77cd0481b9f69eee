/*
 * Builds the event detail records for archive background jobs, one ArchiveEventDetailsInfo per
 * agent id in the owning job's request. It checks the request's concrete type to mark scheduled
 * backups and to take agent names from restore requests. Later initialization passes each record
 * through unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Events.EventDefinitions;
using Replay.Core.Contracts.Events.EventDefinitions.Archive;
using Replay.Core.Implementation.BackgroundJobs.EventsGeneration;

namespace Replay.Core.Implementation.Backup.Jobs
{
    public abstract class ArchiveJobReportingComponent : BackgroundJobReportingComponent
    {
        protected ArchiveJobReportingComponent(IBackgroundJob owner, Dictionary<BackgroundJobEventType, System.Type> overriddenEventsMap)
            : base(owner, overriddenEventsMap)
        { }

        protected override IEnumerable<EventDetailsInfo> SelectDetailsInfoInternal()
        {
            // Both casts yield null for other request types, so each related field below simply
            // stays null.
            var backupJobRequest = Owner.Request as BackupJobRequest;
            bool isScheduledBackup = (backupJobRequest != null && backupJobRequest.IsScheduled);

            var restorArchiveJobRequest = Owner.Request as RestoreArchiveJobRequest;
            var аgentInfos = restorArchiveJobRequest?.AgentsRepositoriesForRestore;

            // Each record carries a one-element AgentIds collection; when several restore entries
            // share an agent id, the first one's name is used.
            return Owner.Request.AgentIds.Select(agentId => new ArchiveEventDetailsInfo
            {
                JobId = Owner.Id,
                AgentIds = new AgentIdsCollection { agentId },
                ArchiveTypeFriendlyName = isScheduledBackup ? BackupLocalization.ArchiveTypeFriendlyNameScheduled : null,
                AgentDisplayName = аgentInfos != null && аgentInfos.Any(x => x.AgentId == agentId)
                    ? аgentInfos.First(x => x.AgentId == agentId).AgentName : null
            });
        }

        /// <summary>
        /// Nothing is added here; the records from SelectDetailsInfoInternal are already complete.
        /// </summary>
        protected override EventDetailsInfo InitializeDetailsInfo(EventDetailsInfo info)
        {
            return info;
        }
    }
}
