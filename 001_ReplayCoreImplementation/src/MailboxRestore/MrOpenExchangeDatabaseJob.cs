/*
 * Runs a cancellable background job that asks the mailbox restore service to open an Exchange
 * database file. Before the work runs, initialization builds a localized summary. When the request
 * names a recovery point, the summary shows the file name, the agent and the point's time.
 * Otherwise it shows the local file path.
 */
using System;
using System.IO;
using System.Threading;

using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.MailboxRestore;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Implementation.BackgroundJobs;
using Replay.Localization.Base.Contracts;

namespace Replay.Core.Implementation.MailboxRestore
{
    [BackgroundJobStaticInfo(BackgroundJobType.MrOpenExchangeDatabase, IsCancelable = true, JobProgressUnitName = "none")]
    public sealed class MrOpenExchangeDatabaseJob : BackgroundJob
    {
        public MrOpenExchangeDatabaseJob(OpenExchangeDatabaseRequest request) : base(request)
        {
        }

        public new OpenExchangeDatabaseRequest Request
        {
            get { return (OpenExchangeDatabaseRequest)base.Request; }
        }

        [Contracts.Utilities.ExternalDependency]
        public IMailboxRestoreService MailboxRestoreService { get; set; }

        [Contracts.Utilities.ExternalDependency]
        public IRecoveryPointsProvider RecoveryPointsProvider { get; set; }

        [Contracts.Utilities.ExternalDependency]
        public IAgentsProvider AgentsProvider { get; set; }
        
        protected override Action JobActionInternal
        {
            get { return DoJobInternal; }
        }

        /// <summary>
        /// Returning false tells the job framework not to start another try after this one ends.
        /// </summary>
        public override bool ShouldStartNextTry()
        {
            return false;
        }

        protected override void InitializeJobInternal()
        {
            // if we have a recovery point to work with, we're good to go!
            if (!string.IsNullOrWhiteSpace(Request.RecoveryPointId))
            {
                // The recovery point's AgentId then keys the agents dictionary directly, so the
                // agent must be registered for the summary to be built.
                var rp = RecoveryPointsProvider.FindRecoveryPoint(Request.RecoveryPointId, false);
                // ReSharper disable once PossibleNullReferenceException -- don't want to use TryGet... logic here.
                var agent = AgentsProvider.AllAgents[rp.AgentId];
                // Only the file name of the database path is shown here. The recovery point's UTC
                // creation time is converted to local time and formatted with the "g" pattern
                // (short date plus short time) in the localization culture.
                Summary = MailboxRestoreLocalization.Culture.Format(
                    MailboxRestoreLocalization.OpeningDatabaseFromRecoveryPointJobSummary,
                    Path.GetFileName(Request.DatabaseFilePath),
                    agent.DisplayName,
                    rp.UtcCreateTimestamp.ToLocalTime().ToString("g", MailboxRestoreLocalization.Culture));
            }
            else
            {
                // Without a recovery point, the database comes from local disk, so the full path
                // is shown.
                Summary = MailboxRestoreLocalization.Culture.Format(
                    MailboxRestoreLocalization.OpeningDatabaseFromLocalDiskJobSummary,
                    Request.DatabaseFilePath);
            }
        }

        private void DoJobInternal()
        {
            // Timeout.InfiniteTimeSpan sets no deadline, so the job's CancellationToken is the
            // only way to stop a long open.
            MailboxRestoreService.OpenDatabase(Request, CancellationToken, Timeout.InfiniteTimeSpan);
        }
    }
}
