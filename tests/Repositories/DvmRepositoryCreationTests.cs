using System;
using System.Collections.Generic;
using System.IO;
using Replay.Common.Ioc;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Repositories;
using Replay.Reporting.Contracts;
using Xunit;

namespace Replay.Core.Tests.Repositories
{
    public class DvmRepositoryCreationTests
    {
        [Fact]
        public void ANewDvmRepositoryIsMountedByItsMaintenance()
        {
            WithNewRepository(repository => Assert.Equal(RepositoryStatus.Mounted, repository.Status));
        }

        [Fact]
        public void TheDeleteJobDeletesADvmRepository()
        {
            WithNewRepository(repository =>
            {
                var job = RunJob(new DeleteRepositoryJobRequest { RepositoryId = repository.Id });

                Assert.Equal(JobStatus.Succeeded, job.Status);
                Assert.Empty(Container.Current.Resolve<IRepositoriesProvider>().AllRepositories);
            });
        }

        /// <summary>
        /// Runs the test in the started Core on a DVM repository of one file in a folder of its own, created through the
        /// Core's DVM repository service and mounted by its maintenance.
        /// </summary>
        internal static void WithNewRepository(Action<IDvmRepository> test)
        {
            var folder = Path.Combine(Path.GetTempPath(), "dvm-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                StartedCore.Run(() =>
                {
                    var repository = CreateRepository(folder, "Repository1");
                    Container.Current.Resolve<IRepositoriesMaintenanceManager>().WaitForMaintenanceOfAllRepositoriesFinished(TimeSpan.FromMinutes(1));

                    test(repository);
                });
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// A DVM repository of one file in the folder, created through the started Core's DVM repository service.
        /// </summary>
        internal static IDvmRepository CreateRepository(string folder, string name)
        {
            var file = new RepositoryFileSpecification { DataPath = Path.Combine(folder, "data"), MetadataPath = Path.Combine(folder, "metadata"), Size = 1UL << 30 };
            return Container.Current.Resolve<IDvmRepositoryService>().CreateNewRepository(new RepositorySpecification { Name = name }, new List<RepositoryFileSpecification> { file });
        }

        internal static IBackgroundJob RunJob(BackgroundJobRequest request)
        {
            return Wait(Container.Current.Resolve<IBackgroundJobService>().PushJobToStart(request));
        }

        /// <summary>Waits for the job to end, failed or not, and hands it back.</summary>
        internal static IBackgroundJob Wait(IBackgroundJob job)
        {
            try
            {
                ((IProlongedAction)job).Wait();
            }
            catch (AggregateException)
            {
            }

            return job;
        }
    }
}
