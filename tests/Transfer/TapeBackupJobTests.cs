/*
 * Runs a tape backup end to end inside a fresh repository. An image is built for a new machine and
 * a maintenance job refreshes the recovery points cache. The tape backup job for that machine is
 * then expected to fail because no tape backup server answers.
 */
using System;
using System.Net;
using Replay.Common.Ioc;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Contracts.Tapes;
using Replay.Core.Tests.Repositories;
using Replay.Core.Tests.RecoveryPoints;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.Transfer
{
    public class TapeBackupJobTests
    {
        [Fact]
        public void StartedCoreArchivesAMachineToTapeUntilTheTapeBackupServerRefusesTheFirstSegment()
        {
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                var request = new TapeBackupJobRequest { SessionName = "session-1" };
                request.AgentIds.Add(DvmVolumeImageBuildingTests.BuildImage(repository, Guid.NewGuid()).AgentId);
                // The recovery points cache is refreshed before the tape job runs, so the cache
                // includes the image just built for the agent.
                DvmRepositoryCreationTests.RunJob(new MaintainRepositoryJobRequest { RepositoryId = repository.Id, RefreshRecoveryPointsCache = true });

                var job = DvmRepositoryCreationTests.RunJob(request);

                Assert.Equal(JobStatus.Failed, job.Status);
                var error = job.FailureReasonException;
                // The job's failure reason wraps the cause; walking InnerException to the end
                // reaches the WebException asserted below.
                while (error.InnerException != null)
                {
                    error = error.InnerException;
                }

                // The tape job is called only with a segment the archive job has written.
                Assert.Equal("No tape backup server can be reached.", Assert.IsType<WebException>(error).Message);
            });
        }
    }
}
