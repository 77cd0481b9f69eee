/*
 * Builds one image of two 8192-byte runs in a new repository and runs the integrity check job with
 * only RepositoryId set. The job must succeed on the intact image, and must end in Error once a
 * file in the records folder has been deleted.
 */
using System;
using System.IO;
using System.Linq;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Tests.Repositories;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    /// <summary>
    /// What the started Core's repository check reads of an image's records with its default targets.
    /// </summary>
    public class RepositoryCheckTargetsTests
    {
        [Fact]
        public void TheDefaultRepositoryCheckPassesAnIntactImageAndFailsOnALostRecord()
        {
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                // Each byte is i / 8192 + 1, so indexes 0 to 8191 hold 1 and indexes 8192 to 16383
                // hold 2.
                DvmVolumeImageBuildingTests.BuildImage(repository, Guid.NewGuid(), data: Enumerable.Range(0, 2 * 8192).Select(i => (byte)(i / 8192 + 1)).ToArray());
                Func<JobStatus> check = () => DvmRepositoryCreationTests.RunJob(new CheckRepositoryIntegrityJobRequest { RepositoryId = repository.Id }).Status;

                Assert.Equal(JobStatus.Succeeded, check());
                // Single() needs exactly one repository file. GetFiles returns paths in no fixed
                // order, so which record is lost can vary.
                File.Delete(Directory.GetFiles(Path.Combine(repository.Files.Single().Specification.DataPath, "records")).First());
                Assert.Equal(JobStatus.Error, check());
            });
        }
    }
}
