/*
 * Runs RestoreSegmentsJob against fake tape services. The session's backup ids come from the tape
 * backup service. Each restore through the tape server fake records its id in _restored and
 * reports a finished job whose success the test chooses. The job runs on the test thread: its
 * non-public JobActionInternal delegate is invoked through reflection. The tests then drain the
 * segment queue through IRestoreSegmentsJob. Each test instance gets its own temp folder, which
 * Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Replay.Common.Contracts.NetVaultClient;
using Replay.Core.Contracts.Backup;
using Replay.Core.Contracts.BackgroundJobs;
using Replay.Core.Contracts.Tapes;
using Replay.Core.Implementation.Backup;
using Replay.Core.Implementation.Tapes.Restore;
using Xunit;

namespace Replay.Core.Tests.Transfer
{
    /// <summary>
    /// Restoring an archive from tape: each segment of the session comes back from the tape server into its own
    /// temporary folder and is handed to the import once verified; a failed tape job or an empty session stops it.
    /// </summary>
    public sealed class RestoreSegmentsJobTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID in the folder name keeps repeated or parallel runs from sharing segment
        /// folders.
        /// </summary>
        private readonly string _temp = Path.Combine(Path.GetTempPath(), "p6-tape-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> _restored = new List<string>();

        public void Dispose()
        {
            // The folder is deleted only if it exists, since a test that stops early may never
            // have created it.
            if (Directory.Exists(_temp))
            {
                Directory.Delete(_temp, true);
            }
        }

        [Fact]
        public void EachSegmentOfTheSessionComesBackFromTapeAndIsHandedOnVerified()
        {
            var job = CreateJob(new[] { "s_0", "s_1" }, succeeded: true);

            Run(job);

            Assert.Equal(new[] { "s_0", "s_1" }, _restored);
            // Segments come out in session order, each in a subfolder of the temp path named after
            // its backup id, e.g. s_0 under the temp folder.
            var first = ((IRestoreSegmentsJob)job).GetNextSegmentForRestore();
            var second = ((IRestoreSegmentsJob)job).GetNextSegmentForRestore();
            Assert.Equal(Path.Combine(_temp, "s_0"), first.Location.Path);
            Assert.Equal(Path.Combine(_temp, "s_1"), second.Location.Path);
            Assert.NotNull(first.Manifest);
            // After the last segment the queue returns null and the job reports itself completed.
            Assert.Null(((IRestoreSegmentsJob)job).GetNextSegmentForRestore());
            Assert.True(((IRestoreSegmentsJob)job).IsCompleted);
        }

        [Fact]
        public void AFailedTapeJobStopsTheRestoreAndEndsTheSegmentQueue()
        {
            var job = CreateJob(new[] { "s_0", "s_1" }, succeeded: false);

            // The first segment's failed tape job throws InvalidOperationException, so s_1 is
            // never requested from the tape server. The queue is still marked completed.
            Assert.Throws<InvalidOperationException>(() => Run(job));
            Assert.Equal(new[] { "s_0" }, _restored);
            Assert.True(((IRestoreSegmentsJob)job).IsCompleted);
        }

        [Fact]
        public void ASessionWithoutSegmentsCantBeRestored()
        {
            // An empty id list throws while the job is being created or initialized, before any
            // run.
            Assert.Throws<InvalidOperationException>(() => CreateJob(new string[0], succeeded: true));
        }

        private RestoreSegmentsJob CreateJob(string[] backupIds, bool succeeded)
        {
            // Both fakes answer by method name. GetSnapshot builds a 100-byte backup named after
            // the requested id. GetJobStatus always reports a finished job that moved those 100
            // bytes, with the chosen success.
            var tapes = new Fake<ITapeBackupService>().Returns("GetBackupIds", backupIds);
            var netVault = new Fake<INetVaultService>()
                .On("GetSnapshot", args => new TapeBackup { Id = (string)args[0], Name = (string)args[0], DataSize = 100 })
                .On("RunRestoreJob", args => { _restored.Add((string)args[0]); return Guid.NewGuid(); })
                .Returns("GetJobStatus", new NetVaultJobStatus { IsFinished = true, IsSucceeded = succeeded, TransferredBytes = 100, ErrorMessage = "tape jammed" });
            var job = new RestoreSegmentsJob(new RestoreSegmentsJobRequest
            {
                BackupSessionId = "s",
                TempPath = _temp,
                CoreId = Guid.NewGuid(),
                ParentBackgroundJob = new Fake<IParentBackgroundJob>().Returns("get_CancellationToken", System.Threading.CancellationToken.None).Object
            })
            {
                TapeBackupService = tapes.Object,
                NetVaultService = netVault.Object,
                BackupHelper = new Fake<IBackupHelper>().Returns("GetBackupManifest", new BackupManifest()).Object,
                RateCalculatorFactory = new Replay.Common.Implementation.Utilities.RateCalculation.RateCalculatorFactory()
            };
            // Initialize runs before the job is returned, so Run only has to execute the action.
            job.Initialize();
            return job;
        }

        private static void Run(RestoreSegmentsJob job)
        {
            // JobActionInternal is a non-public instance property. Its delegate is called
            // directly, so the restore runs synchronously without the background job machinery.
            var action = (Action)typeof(RestoreSegmentsJob)
                .GetProperty("JobActionInternal", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .GetValue(job);
            action();
        }
    }
}
