/*
 * Checks the order in which O3EServerStopActivityJob acts on a storage server and the repositories
 * it hosts. A fake server provider returns one server hosting two fake repositories. Cancelling
 * repository jobs, unmounting and closing the session each append to one shared call log. The job
 * body runs synchronously through its non-public JobActionInternal property, and each test
 * compares the whole log, which checks both which calls happen and their order.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Replay.Common.O3E.Phantom.Contracts;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.O3E.Phantom;
using Replay.Core.Contracts.O3E.Phantom.ServerManagement;
using Replay.Core.Contracts.Repositories.O3E.Phantom;
using Replay.Core.Implementation.Repositories;
using Replay.Core.Implementation.Repositories.Jobs.O3E.Phantom;
using Xunit;

namespace Replay.Core.Tests.Repositories
{
    /// <summary>
    /// Stopping a storage server's activity: the jobs of each repository it hosts are cancelled (the parent restart job
    /// excepted), the repositories unmounted when asked, and the server's session closed last.
    /// </summary>
    public class O3EServerStopActivityJobTests
    {
        /// <summary>
        /// All fakes write to this one log, so its entries keep the order in which the job made the
        /// calls.
        /// </summary>
        private readonly List<string> _calls = new List<string>();

        private IO3ERepository Repository(string name)
        {
            // Each repository gets its own id, so the two repositories are distinct.
            var id = Guid.NewGuid();
            return new Fake<IO3ERepository>()
                .Returns("get_Id", id)
                .Returns("get_Name", name)
                .On("Unmount", args => { _calls.Add("unmount " + name); return null; }).Object;
        }

        private void Run(bool unmount)
        {
            var serverId = Guid.NewGuid();
            // The server hosts r1 and then r2, the order the log is expected to follow.
            var server = new Fake<IO3EServer>()
                .Returns("get_Configuration", new O3EServerConfiguration { HostName = "storage-host" })
                .Returns("get_HostedRepositories", new[] { Repository("r1"), Repository("r2") })
                .On("CloseSession", args => { _calls.Add("close"); return null; });
            // The parent's token is never cancelled, so the job runs to the end.
            var parent = new Fake<IParentBackgroundJob>().Returns("get_CancellationToken", CancellationToken.None);
            var job = new O3EServerStopActivityJob(new O3EServerStopActivityJobRequest
            {
                O3EServerId = serverId,
                RepositoriesShouldBeUnmounted = unmount,
                ParentBackgroundJob = parent.Object,
            })
            {
                // Any server id resolves to this one server.
                O3EServers = new Fake<IO3EServerProvider>().Returns("get_Item", server.Object).Object,
                RepositoryJobHelper = new Fake<IRepositoryJobHelper>().On("CancelAllActiveRepositoryJobs", args => { _calls.Add("cancel"); return null; }).Object,
                RateCalculatorFactory = new Replay.Common.Implementation.Utilities.RateCalculation.RateCalculatorFactory(),
            };
            job.Initialize();
            var action = (Action)typeof(O3EServerStopActivityJob)
                .GetProperty("JobActionInternal", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .GetValue(job);
            action();
        }

        [Fact]
        public void EachHostedRepositoryIsStoppedAndUnmountedThenTheSessionIsClosed()
        {
            Run(unmount: true);

            // For each repository in turn, its jobs are cancelled and then it is unmounted; the
            // session closes only after both.
            Assert.Equal(new[] { "cancel", "unmount r1", "cancel", "unmount r2", "close" }, _calls);
        }

        [Fact]
        public void RepositoriesStayMountedWhenNotAskedToUnmount()
        {
            Run(unmount: false);

            // Jobs are still cancelled for each repository, but nothing is unmounted before the
            // session closes.
            Assert.Equal(new[] { "cancel", "cancel", "close" }, _calls);
        }
    }
}
