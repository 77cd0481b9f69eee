/*
 * Tests the repository read check job with faked images, a faked checker and faked services on an
 * O3E repository. Each image is 4 × 8192 bytes. The checker records every image it reads and
 * reports 4 through the progress callback. For names in _broken, the checker adds one failed
 * record. CreateJob wires the fakes and calls Initialize. Run then invokes the non-public job
 * action through reflection, so tests can drive Normal and IgnoreBadImages modes and read the
 * job's totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.Repositories;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Checks;
using Replay.Core.Contracts.Repositories;
using Replay.Core.Implementation.DatabaseChecks;
using Replay.Core.Implementation.RecoveryPoints.Checks;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    public class RepositoryVolumesReadCheckJobTests
    {
        private readonly Guid _repositoryId = Guid.NewGuid();
        private readonly List<string> _checked = new List<string>();
        /// <summary>
        /// Holds the display names the checker must report as broken; fill it before calling
        /// CreateJob.
        /// </summary>
        private readonly HashSet<string> _broken = new HashSet<string>();

        private RepositoryVolumesReadCheckJob CreateJob(ReadCheckMode mode, params string[] images)
        {
            var volumeImages = images.Select(name => new Fake<IVolumeImage>()
                .Returns("get_DisplayName", name)
                .Returns("get_Size", 8192UL * 4)
                .Returns("get_RepositoryId", _repositoryId).Object).ToList();
            // Argument 0 is the image and argument 4 is the progress callback. Reporting 4 lets
            // tests compare that amount with the job's byte totals.
            var checker = new Fake<IVolumeImageChecker>().On("CheckVolumeImage", args =>
            {
                var image = (IVolumeImage)args[0];
                _checked.Add(image.DisplayName);
                ((Action<ulong>)args[4])(4);
                var report = new VolumeImageCheckReport { VolumeImageDisplayName = image.DisplayName };
                if (_broken.Contains(image.DisplayName))
                {
                    report.FailedDvmRecordReports.Add(new FailedDvmRecordReport { RecordId = 7 });
                }

                return report;
            });
            var repository = new Fake<IRepository>().Returns("get_RepositoryType", RepositoryType.O3E);
            var repositories = new Fake<IRepositoriesDictionary<IRepository>>().Returns("get_Item", repository.Object);

            // One parallel read stream is configured, and the repository is reported as
            // maintained.
            var job = new RepositoryVolumesReadCheckJob(new RepositoryVolumesReadCheckJobRequest
            {
                RepositoryId = _repositoryId,
                Targets = ReadCheckTargets.Data,
                ReadCheckMode = mode,
                ParentBackgroundJob = new Fake<Replay.Core.Contracts.BackgroundJobs.IParentBackgroundJob>()
                    .Returns("get_CancellationToken", System.Threading.CancellationToken.None).Object,
            })
            {
                VolumeImageChecker = checker.Object,
                RecoveryPointsProvider = new Fake<IRecoveryPointsProvider>().Returns("FindVolumeImages", volumeImages).Object,
                RepositoriesProvider = new Fake<IRepositoriesProvider>().Returns("get_AllRepositories", repositories.Object).Object,
                RecoveryPointsService = new Fake<IRecoveryPointsService>()
                    .Returns("GetRecoveryPointsCheckSettings", new RecoveryPointsCheckSettings { MaxParallelStreamsForReadCheck = 1 }).Object,
                RepositoriesMaintenanceManager = new Fake<IRepositoriesMaintenanceManager>().Returns("IsRepositoryMaintained", true).Object,
                CheckHelperFactory = new Fake<ICheckJobHelperFactory>()
                    .Returns("Create", new Fake<ICheckJobHelper>().Returns("GetVolumeNamesForSummary", string.Join(", ", images)).Object).Object,
                RateCalculatorFactory = new Replay.Common.Implementation.Utilities.RateCalculation.RateCalculatorFactory(),
            };
            // Initialize runs here, so every test gets a job that is ready to run.
            job.Initialize();
            return job;
        }

        /// <summary>
        /// JobActionInternal is a non-public instance property that returns an Action. If it were
        /// renamed, GetProperty would return null and the GetValue call would throw.
        /// </summary>
        private static void Run(RepositoryVolumesReadCheckJob job)
        {
            var action = (Action)typeof(RepositoryVolumesReadCheckJob)
                .GetProperty("JobActionInternal", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .GetValue(job);
            action();
        }

        [Fact]
        public void EveryImageOfTheRepositoryIsReadAndCountedInBytes()
        {
            var job = CreateJob(ReadCheckMode.Normal, "a", "b");
            // TotalWork is the sum of image sizes: 2 × 4 × 8192 = 65536. Progress must reach that
            // sum even though the checker reported only 4 per image.
            job.CalculateTotalWork();

            Run(job);

            Assert.Equal(new[] { "a", "b" }, _checked.OrderBy(x => x));
            Assert.Equal(2 * 4 * 8192UL, job.TotalWork);
            Assert.Equal(job.TotalWork, job.Progress);
        }

        [Fact]
        public void BrokenRecordsFailTheJobNamingTheImage()
        {
            _broken.Add("b");
            var job = CreateJob(ReadCheckMode.Normal, "a", "b", "c");

            // In Normal mode, one broken image fails the job, but all three images are still read,
            // and the message names "b".
            var error = Assert.Throws<RecoveryPointCheckException>(() => Run(job));
            Assert.Contains("b", error.Message);
            Assert.Equal(3, _checked.Count);
        }

        [Fact]
        public void InIgnoreBadImagesModeTheFirstBrokenImageStopsTheCheck()
        {
            _broken.Add("a");
            var job = CreateJob(ReadCheckMode.IgnoreBadImages, "a", "b", "c");

            Assert.Throws<RecoveryPointCheckException>(() => Run(job));
            // In IgnoreBadImages mode with "a" broken, the exception comes after "a" alone has
            // been read.
            Assert.Equal(new[] { "a" }, _checked);
        }
    }
}
