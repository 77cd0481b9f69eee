/*
 * Creates a repository in a temp folder on a Core connected to a database and waits for that
 * repository's maintenance to finish. It then pushes a PersistCoreStateJobRequest for repositories
 * usage and blocks on the returned task. The saved record is read back through
 * ICoreStateStorageService, filtered by this Core's id, and compared with the repository's id,
 * name and total capacity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Replay.Common.Contracts.ApplicationId;
using Replay.Common.Ioc;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.PersistCoreState;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.PersistCoreState;
using Replay.Core.Implementation.Reporting;
using Replay.Core.Implementation.Storage;
using Replay.Core.Tests.Repositories;
using Xunit;

namespace Replay.Core.Tests.Jobs
{
    /// <summary>
    /// The state of the started Core (the usage of its repositories) saved by its job in the database and read back.
    /// </summary>
    public class SavedCoreStateTests
    {
        [Fact]
        public void TheSavedUsageOfARepositoryIsReadBack()
        {
            var folder = Path.Combine(Path.GetTempPath(), "p2-state-" + Guid.NewGuid().ToString("N"));
            try
            {
                StartedCoreWithDatabase.Run(() =>
                {
                    var repository = DvmRepositoryCreationTests.CreateRepository(folder, "Repository1");
                    // Maintenance of the new repository is awaited before the job is pushed, with
                    // the wait bounded at one minute; its result is not checked.
                    Container.Current.Resolve<IRepositoriesMaintenanceManager>().WaitForMaintenanceOfAllRepositoriesFinished(TimeSpan.FromMinutes(1));

                    Container.Current.Resolve<IBackgroundJobService>().PushJobToStart(
                        new PersistCoreStateJobRequest { PersistCoreStateDataKind = PersistCoreStateDataKinds.RepositoriesUsage }).Wait();

                    var filter = new RepositoryUsageFilterParameters { CoreIds = new[] { Container.Current.Resolve<IApplicationIdService>().CoreId } };
                    // The projection x => x returns the stored records unchanged, and Single fails
                    // on zero or several matches, so exactly one usage record may exist for this
                    // Core.
                    var saved = Container.Current.Resolve<ICoreStateStorageService>().GetStorageUsage(filter,
                        new FetchOptions<CoreStateInfoRecord, CoreStateInfoRecord> { Projection = x => x }).Single();
                    Assert.Equal(repository.Id, saved.RepositoryId);
                    Assert.Equal("Repository1", saved.RepositoryName);
                    // TotalCapacity is cast to long so that both arguments of Assert.Equal have
                    // the type of TotalSize.
                    Assert.Equal((long)repository.TotalCapacity, saved.TotalSize);
                });
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
