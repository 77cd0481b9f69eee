/*
 * Tests the read check job over a set of fake volume images. A fake checker records each image it
 * checks and calls the callback it is given. It attaches a failed record report to names in
 * _broken and a check exception to names in _unreadable, and records each image passed to the
 * nullify step. CreateJob builds the request and the job, then calls Initialize and
 * CalculateTotalWork. Run then invokes the job's non-public action directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Replay.Core.Contracts.RecoveryPoints;
using Replay.Core.Contracts.RecoveryPoints.Checks;
using Replay.Core.Implementation.DatabaseChecks;
using Replay.Core.Implementation.RecoveryPoints.Checks;
using WCFClientBase;
using Xunit;

namespace Replay.Core.Tests.RecoveryPoints
{
    /// <summary>
    /// The read check of an agent's volume images, as its recovery points check starts it.
    /// </summary>
    public class AgentVolumesReadCheckJobTests
    {
        /// <summary>
        /// Display names in the order the checker was called; the first test sorts them, so the
        /// order of checking is not asserted.
        /// </summary>
        private readonly List<string> _checked = new List<string>();
        private readonly List<string> _nullified = new List<string>();
        /// <summary>
        /// Names whose report gets a failed record with id 7, which is what makes the job nullify
        /// absent records in that image.
        /// </summary>
        private readonly HashSet<string> _broken = new HashSet<string>();
        /// <summary>
        /// Names whose report gets a CheckException, which fails the job with a
        /// RecoveryPointCheckException naming the image.
        /// </summary>
        private readonly HashSet<string> _unreadable = new HashSet<string>();

        private AgentVolumesReadCheckJob CreateJob(bool nullifyAbsentRecords, params string[] images)
        {
            var request = new AgentVolumesReadCheckJobRequest
            {
                Targets = RecoveryPointsCheckTargets.CheckRead.ToReadCheckTargets(),
                ReadCheckMode = ReadCheckMode.BySoftwareChecksum,
                NullifyAbsentRecords = nullifyAbsentRecords,
                ParentBackgroundJob = new Fake<Replay.Core.Contracts.BackgroundJobs.IParentBackgroundJob>()
                    .Returns("get_CancellationToken", System.Threading.CancellationToken.None).Object,
            };
            // Each image reports a size of 8192 * 4 = 32768; with two images the first test
            // expects TotalWork of 65536, the sum of the sizes.
            request.VolumeImages.AddRange(images.Select(name => new Fake<IVolumeImage>()
                .Returns("get_DisplayName", name)
                .Returns("get_Size", 8192UL * 4).Object));
            var checker = new Fake<IVolumeImageChecker>()
                .On("CheckVolumeImage", args =>
                {
                    var image = (IVolumeImage)args[0];
                    _checked.Add(image.DisplayName);
                    ((Action<ulong>)args[4])(4);
                    var report = new VolumeImageCheckReport { VolumeImageDisplayName = image.DisplayName };
                    if (_broken.Contains(image.DisplayName))
                    {
                        report.FailedDvmRecordReports.Add(new FailedDvmRecordReport { RecordId = 7 });
                    }

                    if (_unreadable.Contains(image.DisplayName))
                    {
                        // An IOException wrapped in a ServerError; the job is expected to surface
                        // it as an AggregateException inside its own exception.
                        report.CheckException = new ServerError(new IOException("read failed"));
                    }

                    return report;
                })
                .On("NullifyAbsentRecordsInVolumeImage", args =>
                {
                    _nullified.Add(((IVolumeImage)args[0]).DisplayName);
                    // The nullify step's result is not used by these tests, so null is returned.
                    return null;
                });

            var job = new AgentVolumesReadCheckJob(request)
            {
                VolumeImageChecker = checker.Object,
                RecoveryPointsService = new Fake<IRecoveryPointsService>()
                    .Returns("GetRecoveryPointsCheckSettings", new RecoveryPointsCheckSettings { MaxParallelStreamsForReadCheck = 1 }).Object,
                CheckHelperFactory = new Fake<ICheckJobHelperFactory>()
                    .Returns("Create", new Fake<ICheckJobHelper>().Returns("GetVolumeNamesForSummary", string.Join(", ", images)).Object).Object,
                RateCalculatorFactory = new Replay.Common.Implementation.Utilities.RateCalculation.RateCalculatorFactory(),
            };
            // Initialize, then CalculateTotalWork, must run before Run so TotalWork is already set
            // when the first test compares it with Progress.
            job.Initialize();
            job.CalculateTotalWork();
            return job;
        }

        private static void Run(AgentVolumesReadCheckJob job)
        {
            // Reads the non-public instance property JobActionInternal by reflection; if it is
            // renamed, GetProperty returns null and GetValue throws a NullReferenceException.
            var action = (Action)typeof(AgentVolumesReadCheckJob)
                .GetProperty("JobActionInternal", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .GetValue(job);
            action();
        }

        [Fact]
        public void TheAgentsImagesAreReadAndCountedInBytes()
        {
            var job = CreateJob(false, "c:", "d:");

            Run(job);

            Assert.Equal(new[] { "c:", "d:" }, _checked.OrderBy(x => x));
            Assert.Equal(2 * 4 * 8192UL, job.TotalWork);
            Assert.Equal(job.TotalWork, job.Progress);
        }

        [Fact]
        public void AnImageThatCanTBeReadFailsTheJobNamingIt()
        {
            _unreadable.Add("d:");
            var job = CreateJob(false, "c:", "d:");

            var error = Assert.Throws<RecoveryPointCheckException>(() => Run(job));

            Assert.Contains("d:", error.Message);
            // The image's read failure is wrapped in an AggregateException, not passed on as the
            // IOException itself.
            Assert.IsType<AggregateException>(error.InnerException);
        }

        [Fact]
        public void AbsentRecordsAreNullifiedOnlyInTheBrokenImage()
        {
            _broken.Add("c:");
            var job = CreateJob(true, "c:", "d:");

            // The broken record in c: fails the whole check, yet the nullify step still runs
            // first.
            Assert.Throws<RecoveryPointCheckException>(() => Run(job));

            // d: has no failed records, so only c: is nullified even though nullifying is enabled
            // for the whole request.
            Assert.Equal(new[] { "c:" }, _nullified);
        }
    }
}
