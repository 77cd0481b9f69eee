/*
 * Runs the integrity check job on a new repository with volume images and data as targets, and
 * expects success with no failure exception.
 */
using Replay.Core.Contracts.RecoveryPoints.Checks;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Tests.Repositories;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    public class RepositoryIntegrityCheckTests
    {
        [Fact]
        public void TheIntegrityCheckOfANewDvmRepositoryReadsItsImagesWithTheCoresDefaultCheckSettings()
        {
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                var job = DvmRepositoryCreationTests.RunJob(new CheckRepositoryIntegrityJobRequest { RepositoryId = repository.Id, Targets = ReadCheckTargets.VolumeImages | ReadCheckTargets.Data });

                // The exception is asserted first so that a failed run shows its cause instead of
                // only a wrong status.
                Assert.Null(job.FailureReasonException);
                Assert.Equal(JobStatus.Succeeded, job.Status);
            });
        }
    }
}
