using System;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Ioc;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.FileSearch;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.FileSearch;
using Replay.Core.Tests.P3;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.P5
{
    /// <summary>
    /// Searches for files in recovery points built through the started Core into a DVM repository.
    /// </summary>
    public class FileSearchServiceTests
    {
        private readonly Guid _agentId = Guid.NewGuid();

        [Fact]
        public void ASearchThroughAMountGoesOnPastTheMountOfEachImage()
        {
            DvmRepositoryCreationTests.WithNewRepository(repository =>
            {
                var image = DvmVolumeImageBuildingTests.BuildImage(repository, _agentId, null, DateTime.UtcNow.AddMinutes(-1));

                var job = Search(repository, false);

                // The stand-ins refuse the mount itself; the search goes on past it.
                Assert.Equal(JobStatus.Succeeded, job.Status);
                Assert.Equal(new[] { image.Id }, ((Replay.Core.Implementation.BackgroundJobs.IVolumeImagesUser)job).UsedVolumeImagesIds);
            });
        }

        private IBackgroundJob Search(IRepository repository, bool isNonMountingNtfs)
        {
            DvmRepositoryCreationTests.RunJob(new MaintainRepositoryJobRequest { RepositoryId = repository.Id, RefreshRecoveryPointsCache = true });
            var request = new FileSearchRequest
            {
                AgentId = _agentId,
                FileMasks = new StringCollection(new[] { "*" }),
                IsIncludingSubdirectories = true,
                FromDate = DateTime.UtcNow.AddDays(-1),
                ToDate = DateTime.UtcNow.AddDays(1),
                IsNonMountingNtfs = isNonMountingNtfs
            };
            Container.Current.Resolve<IFileSearchService>().StartSearch(request);
            var job = Container.Current.Resolve<IBackgroundJobsProvider>().FindById(request.SearchId);
            ((IProlongedAction)job).Wait();
            return job;
        }
    }
}
