/*
 * Runs the duplicate volume image deletion job over a repository fake whose root holds one
 * directory with one file, "volume1", carrying fake versions built by Version. Each fake logs what
 * the job does to it into lists shared across the test. MarkUncommitted clears Committed and
 * records the version number; SetParent updates ParentNumber and records "child->newParent". Both
 * tests place two parentless images at the same instant and a child an hour later, then check
 * which image is uncommitted and where the child lands.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.RecoveryPoints;
using Replay.Core.Implementation.Repositories.FileAbstraction.DataContracts;
using Replay.Core.Implementation.Repositories.Jobs;
using Xunit;

namespace Replay.Core.Tests.Repositories
{
    /// <summary>
    /// The job that drops volume images of a repository file taken at the same time as another.
    /// </summary>
    public class DvmDeleteDuplicateVolumeImagesJobTests
    {
        /// <summary>
        /// Only equality with this instant matters; the child in each test is taken an hour after
        /// it.
        /// </summary>
        private static readonly DateTime First = new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void OfTwoImagesTakenAtOnceTheBaseGoesAndItsChildMovesUnderTheOther()
        {
            var reparented = new List<string>();
            var uncommitted = new List<ulong>();
            var baseVersion = Version(1, 0, First, FileVersionStatus.Protected, reparented, uncommitted);
            var duplicate = Version(2, 0, First, FileVersionStatus.None, reparented, uncommitted);
            var child = Version(3, 1, First.AddHours(1), FileVersionStatus.None, reparented, uncommitted);
            var repository = RepositoryWith(baseVersion, duplicate, child);
            // The parent job fake supplies CancellationToken.None, so nothing cancels the run; the
            // provider resolves the repository by its id.
            var job = RepositoryJobsTests.Init(new DvmDeleteDuplicateVolumeImagesJob(new DeleteDuplicateVolumeImagesJobRequest
            {
                ParentBackgroundJob = new Fake<IParentBackgroundJob>().Returns("get_CancellationToken", CancellationToken.None).Object,
                RepositoryId = repository.Id
            })
            {
                RepositoriesProvider = RepositoryJobsTests.Provider(repository)
            });

            RepositoryJobsTests.Run(job);

            // Versions 1 (Protected) and 2 (None) share a timestamp. Version 1 is uncommitted, so
            // version 2 stays, and child 3, which sat under 1, is moved to 2.
            Assert.Equal(new[] { 1UL }, uncommitted);
            Assert.Equal(new[] { "3->2" }, reparented);
            // Progress ends at 100 once the job completes.
            Assert.Equal(100UL, job.Progress);
        }

        [Fact]
        public void WhenEveryImageTakenAtOnceIsABaseTheFirstStays()
        {
            var reparented = new List<string>();
            var uncommitted = new List<ulong>();
            var first = Version(1, 0, First, FileVersionStatus.Protected, reparented, uncommitted);
            var second = Version(2, 0, First, FileVersionStatus.Protected, reparented, uncommitted);
            var child = Version(3, 2, First.AddHours(1), FileVersionStatus.None, reparented, uncommitted);
            var repository = RepositoryWith(first, second, child);
            var job = RepositoryJobsTests.Init(new DvmDeleteDuplicateVolumeImagesJob(new DeleteDuplicateVolumeImagesJobRequest
            {
                ParentBackgroundJob = new Fake<IParentBackgroundJob>().Returns("get_CancellationToken", CancellationToken.None).Object,
                RepositoryId = repository.Id
            })
            {
                RepositoriesProvider = RepositoryJobsTests.Provider(repository)
            });

            RepositoryJobsTests.Run(job);

            // With both duplicates Protected, version 1, listed first and numbered lower, stays
            // and 2 goes. Child 3, which sat under 2, therefore moves to 1.
            Assert.Equal(new[] { 2UL }, uncommitted);
            Assert.Equal(new[] { "3->1" }, reparented);
        }

        private static IFileVersionInternal Version(ulong number, ulong parent, DateTime taken, FileVersionStatus status, List<string> reparented, List<ulong> uncommitted)
        {
            // Starts committed with the given parent; the handlers below change both fields in
            // place.
            var specification = new FileVersionSpecification { ParentNumber = parent, Committed = true };
            // The capture time reaches the job only through this header, which ReadCustomMetadata
            // returns.
            var header = new VolumeImageHeader { ReplayInfo = new ReplayInfo { Number = (uint)number, UtcTimestamp = taken } };
            var fake = new Fake<IFileVersionInternal>();
            fake.Returns("get_Number", number)
                .Returns("get_Status", status)
                .Returns("get_Specification", specification)
                .Returns("ReadCustomMetadata", header)
                .On("MarkUncommitted", _ =>
                {
                    specification.Committed = false;
                    uncommitted.Add(number);
                    return null;
                })
                .On("SetParent", a =>
                {
                    var newParent = (IFileVersionInternal)a[0];
                    specification.ParentNumber = newParent.Number;
                    // Logged as "child->parent", e.g. "3->2" when version 3 is given version 2 as
                    // parent.
                    reparented.Add(number + "->" + newParent.Number);
                    return null;
                });
            return fake.Object;
        }

        private static IDvmRepository RepositoryWith(params IFileVersion[] versions)
        {
            // The root has one subdirectory holding the file, and that subdirectory has no deeper
            // subdirectories; the root's own files are not configured.
            var file = new Fake<IFile>().Returns("get_Name", "volume1").Returns("get_Versions", versions).Object;
            var directory = new Fake<IDirectory>().Returns("get_Subdirectories", new IDirectory[0]).Returns("get_Files", new[] { file }).Object;
            var root = new Fake<IDirectory>().Returns("get_Subdirectories", new[] { directory }).Object;
            var fileSystem = new Fake<IRepositoryFileSystem>().Returns("GetRootDirectory", root).Object;
            return RepositoryJobsTests.Repository<IDvmRepository>(Guid.NewGuid(), "Repository1", fake => fake.Returns("get_FileSystem", fileSystem));
        }
    }
}
