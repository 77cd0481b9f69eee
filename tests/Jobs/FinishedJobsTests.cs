/*
 * Runs jobs to completion in a started Core and checks what its job history and reports keep. The
 * first test seeds a 400-day-old job record, finishes one job and runs retention. It then expects
 * only the new record to remain, with the job's id and end time. The second test registers a
 * protected machine named "sales", finishes one Core job and one metadata-refresh job for that
 * machine, and reads the job summary report. It expects one group for the Core, with a null
 * display name, and one group for the machine, each with one succeeded job. Finish is the shared
 * step: push the request, wait for the job, then wait for the record count.
 */
using System;
using System.Linq;
using Replay.Common.Contracts.ApplicationId;
using Replay.Common.Ioc;
using Replay.Core.Contracts.Agents;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Metadata;
using Replay.Core.Contracts.PersistCoreState;
using Replay.Core.Implementation.Agents;
using Replay.Core.Implementation.Reporting;
using Replay.Core.Implementation.Reporting.SummaryReports;
using Replay.Core.Implementation.Storage;
using Replay.Reporting.Contracts.SummaryReport;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    /// <summary>
    /// Jobs the started Core has finished, as its job history (the database) keeps them and its reports count them.
    /// </summary>
    public class FinishedJobsTests
    {
        [Fact]
        public void AFinishedJobIsStoredWithItsEndTimeAndTheRetentionKeepsIt()
        {
            StartedCoreWithDatabase.Run(() =>
            {
                var history = Container.Current.Resolve<IReportsStorageService>();
                var coreId = Container.Current.Resolve<IApplicationIdService>().CoreId;
                // The old record takes the count to 1, so Finish waits for 2: the old record plus
                // the finished job's.
                history.AddRangeAsync(new[] { new JobInfoRecord { JobId = Guid.NewGuid(), CoreId = coreId, EndTime = DateTime.UtcNow.AddDays(-400) } }).Wait();
                var job = Finish(new PersistCoreStateJobRequest { PersistCoreStateDataKind = PersistCoreStateDataKinds.RepositoriesUsage }, history, 2);

                Container.Current.Resolve<DatabaseRetentionService>().DeleteExpiredRecords();

                // Retention must drop only the seeded record, leaving the finished job's.
                StartedCoreWithDatabase.Eventually(() => history.Count() == 1);
                var stored = history.SelectAll().Single();
                Assert.Equal(job.Id, stored.JobId);
                // The stored time is converted to UTC and compared within one millisecond rather
                // than exactly.
                Assert.Equal(job.EndTime, stored.EndTime.ToUniversalTime(), TimeSpan.FromMilliseconds(1));
            });
        }

        [Fact]
        public void TheJobSummaryReportCountsTheCoresJobsAndAMachinesJobsUnderIt()
        {
            StartedCoreWithDatabase.Run(() =>
            {
                var history = Container.Current.Resolve<IReportsStorageService>();
                // The report window runs from one minute before the jobs to one minute after them.
                var from = DateTime.UtcNow.AddMinutes(-1);
                var settings = new AgentProtectionSettings { AgentType = AgentType.ProtectedAgent, DisplayName = "sales", HostUri = new Uri("https://sales:8006/apprecovery/api/agent/") };
                var machine = Container.Current.Resolve<IAgentFactory>().Create(Guid.NewGuid(), settings);
                // The protection settings are applied to the agent's configuration before AddAgent
                // registers it.
                machine.Configuration.ProtectionSettings.Set(settings);
                Container.Current.Resolve<IAgentsService>().AddAgent(machine, false);
                // The counts 1 and then 2 assume the history starts empty in this run.
                Finish(new PersistCoreStateJobRequest { PersistCoreStateDataKind = PersistCoreStateDataKinds.RepositoriesUsage }, history, 1);
                // The collection initializer adds the machine id to the request's existing
                // AgentIds collection.
                Finish(new RefreshAgentsMetadataJobRequest { AgentIds = { machine.Id } }, history, 2);

                var report = Container.Current.Resolve<ISummaryReportingService>().GetJobSummaryReport(
                    new JobSummaryReportRequest { StartTime = from, EndTime = DateTime.UtcNow.AddMinutes(1) });

                Assert.Equal(2, report.JobSummaryInAgentContext.Count);
                // The Core's own jobs are grouped under a null AgentDisplayName. The machine's
                // jobs are found under "sales".
                Assert.Equal(1, report.JobSummaryInAgentContext.Single(x => x.AgentDisplayName == null).JobsSummary.Single().SucceededJobsCount);
                Assert.Equal(1, report.JobSummaryInAgentContext.Single(x => x.AgentDisplayName == "sales").JobsSummary.Single().SucceededJobsCount);
            });
        }

        /// <summary>Runs the job of the request to its end and waits until the history holds that many records.</summary>
        private static IBackgroundJob Finish(BackgroundJobRequest request, IReportsStorageService history, int records)
        {
            // PushJobToStart returns the started job, and Wait blocks until it has run.
            var job = Container.Current.Resolve<IBackgroundJobService>().PushJobToStart(request);
            job.Wait();
            // The finished job's record is checked with Eventually as well, not taken as stored
            // once Wait returns.
            StartedCoreWithDatabase.Eventually(() => history.Count() == records);
            return job;
        }
    }
}
